/*
 * Implements a technician's window for requesting remote access to a customer computer through an
 * HTTP broker, then opening a relay-based screen viewer once the customer allows it. A connect
 * attempt, started from the typed ID, a recent-history row or a registered customer computer, goes
 * through ExecuteConnect. ExecuteConnect posts the request and polls the session state on a worker
 * thread. On approval it hands off to StartNativeViewer, which fetches a relay ticket and opens
 * RemoteDesktopForm. Every network call runs inside Task.Run and returns to the UI through
 * BeginInvoke. Every broker and customer URL first passes through ResolveSmartUrl, which can swap
 * the production host prefix for a local one.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Text;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceProcess;

namespace MeshAssistant
{
    /// <summary>
    /// Builds its whole layout in code. The connect button is shared by every connect path: it is
    /// disabled while a request is in flight and re-enabled on each failure or finish branch.
    /// </summary>
    public class TechnicianViewerForm : Form
    {
        private TextBox txtTargetId;
        private TextBox txtPassword;
        /// <summary>
        /// Scrollable container that RenderRecentConnections clears and refills from
        /// RecentConnectionsManager.
        /// </summary>
        private Panel pnlRecentList;
        private Button btnConnect;
        /// <summary>
        /// Index 0 is always the standalone-access entry. Index n is the customer at
        /// loadedClients[n - 1].
        /// </summary>
        private ComboBox cboClients;
        /// <summary>
        /// Occupies the same spot as the manual-connect card. OnClientSelectionChanged shows
        /// exactly one of the two.
        /// </summary>
        private Panel pnlClientComputers;
        /// <summary>
        /// Each request appends its own action query to this, such as technician_connect,
        /// session_status, relay_ticket or end. ResolveSmartUrl may then rewrite the host part.
        /// </summary>
        private const string BrokerBaseUrl = "https://suporte.remote-help.example/api/broker";
        /// <summary>
        /// Kept in the same order as the combo entries after the first. It is replaced only on the
        /// UI thread, together with the combo items, so the offset-by-one mapping stays aligned.
        /// </summary>
        private List<Dictionary<string, object>> loadedClients = new List<Dictionary<string, object>>();

        /// <summary>
        /// The argument array is accepted but not read; construction only builds the layout.
        /// </summary>
        public TechnicianViewerForm(string[] args)
        {
            InitializeComponent();
        }

        /// <summary>
        /// Lays out a header, the manual-connect card, the customer selector, the recent-history
        /// card and the footer buttons, all inside one fill-docked panel. InitCustomerSelection
        /// runs after the manual card exists because it moves and resizes that card; the card's
        /// first position is only temporary. Setting AcceptButton makes Enter in either text box
        /// act as the connect button. The final RenderRecentConnections call fills the history list
        /// before the form is shown. The footer support label starts a shell-opened chat link and
        /// ignores any failure to launch it.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "RenveLia Viewer — Controle Remoto v0.5.0";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = true;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(460, 672);
            this.BackColor = Color.FromArgb(15, 23, 42);
            this.ForeColor = Color.White;

            var mainPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(15, 23, 42),
                Padding = new Padding(18)
            };

            // Header
            var lblTitle = new Label
            {
                Text = "RenveLia Viewer v0.5.0",
                Font = new Font("Segoe UI", 13F, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(18, 14),
                Size = new Size(240, 28)
            };
            mainPanel.Controls.Add(lblTitle);

            var lblStatus = new Label
            {
                Text = "● Painel do Técnico",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(16, 185, 129),
                TextAlign = ContentAlignment.MiddleRight,
                Location = new Point(260, 16),
                Size = new Size(182, 22)
            };
            mainPanel.Controls.Add(lblStatus);

            // Card 1: Manual Remote Connection
            var cardManual = new Panel
            {
                Location = new Point(18, 48),
                Size = new Size(424, 228),
                BackColor = Color.FromArgb(30, 41, 59)
            };

            var lblCardTitle = new Label
            {
                Text = "CONTROLAR COMPUTADOR REMOTO",
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(16, 12),
                Size = new Size(392, 18)
            };
            cardManual.Controls.Add(lblCardTitle);

            var lblInstruction = new Label
            {
                Text = "ID do computador do cliente (9 dígitos):",
                Font = new Font("Segoe UI", 9F),
                ForeColor = Color.FromArgb(226, 232, 240),
                Location = new Point(16, 34),
                Size = new Size(392, 20)
            };
            cardManual.Controls.Add(lblInstruction);

            txtTargetId = new TextBox
            {
                Font = new Font("Consolas", 16F, FontStyle.Bold),
                BackColor = Color.FromArgb(15, 23, 42),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                TextAlign = HorizontalAlignment.Center,
                Location = new Point(16, 56),
                Size = new Size(392, 32)
            };
            cardManual.Controls.Add(txtTargetId);

            var lblPassword = new Label
            {
                Text = "Senha de Acesso (opcional):",
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = Color.FromArgb(226, 232, 240),
                Location = new Point(16, 96),
                Size = new Size(392, 18)
            };
            cardManual.Controls.Add(lblPassword);

            txtPassword = new TextBox
            {
                Text = "",
                UseSystemPasswordChar = true,
                Font = new Font("Segoe UI", 10F),
                BackColor = Color.FromArgb(15, 23, 42),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(16, 116),
                Size = new Size(392, 25)
            };
            cardManual.Controls.Add(txtPassword);

            var lblPasswordDesc = new Label
            {
                Text = "Deixe vazio para o cliente aceitar na tela, ou informe a senha de acesso dele.",
                Font = new Font("Segoe UI", 8F),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(16, 145),
                Size = new Size(392, 18)
            };
            cardManual.Controls.Add(lblPasswordDesc);

            btnConnect = MakeBtn("Conectar ao Computador", Color.FromArgb(16, 185, 129), Color.White, new Point(16, 170), new Size(392, 44), 10.5F, BtnConnect_Click);
            cardManual.Controls.Add(btnConnect);
            this.AcceptButton = btnConnect;

            mainPanel.Controls.Add(cardManual);

            InitCustomerSelection(mainPanel, cardManual);

            // Card 2: Recent Connections History
            var cardRecent = new Panel
            {
                Location = new Point(18, 328),
                Size = new Size(424, 176),
                BackColor = Color.FromArgb(30, 41, 59)
            };

            var lblRecentTitle = new Label
            {
                Text = "CONEXÕES RECENTES (HISTÓRICO)",
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(16, 10),
                Size = new Size(260, 18)
            };
            cardRecent.Controls.Add(lblRecentTitle);

            var btnClearRecent = MakeBtn("Limpar tudo", Color.FromArgb(15, 23, 42), Color.FromArgb(148, 163, 184), new Point(316, 8), new Size(92, 22), 7.5F, (s, ev) =>
            {
                if (MessageBox.Show("Deseja realmente limpar todo o histórico de conexões recentes?", "Limpar Histórico", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    RecentConnectionsManager.ClearAll();
                    RenderRecentConnections();
                }
            });
            cardRecent.Controls.Add(btnClearRecent);

            pnlRecentList = new Panel
            {
                Location = new Point(16, 34),
                Size = new Size(392, 130),
                BackColor = Color.FromArgb(15, 23, 42),
                AutoScroll = true
            };
            cardRecent.Controls.Add(pnlRecentList);

            mainPanel.Controls.Add(cardRecent);

            // Footer
            var btnWebConsole = MakeBtn("Abrir Central de Suporte Completa (Web)", Color.FromArgb(37, 99, 235), Color.White, new Point(18, 514), new Size(424, 34), 9F, (s, ev) => { 
                OpenWebUrl(ResolveSmartUrl(LanbetraSecurity.ViewerDashboardUrl)); 
            });
            mainPanel.Controls.Add(btnWebConsole);

            var btnChangelog = MakeBtn("Ver Novidades e Versões (v0.5.0)", Color.FromArgb(51, 65, 85), Color.FromArgb(226, 232, 240), new Point(18, 554), new Size(424, 30), 8.5F, (s, ev) => { 
                new ChangelogForm().ShowDialog(this); 
            });
            mainPanel.Controls.Add(btnChangelog);

            var lblSupport = new Label
            {
                Text = "Suporte Técnico Oficial RenveLia: (11) 90000-0000 • v0.5.0",
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(56, 189, 248),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(18, 590),
                Size = new Size(424, 18),
                Cursor = Cursors.Hand
            };
            lblSupport.Click += (s, e) => {
                try { Process.Start(new ProcessStartInfo("https://wa.me/5511900000000?text=" + Uri.EscapeDataString("Olá Equipe, preciso de suporte com o RenveLia Viewer!")) { UseShellExecute = true }); } catch { }
            };
            mainPanel.Controls.Add(lblSupport);

            var btnClose = MakeBtn("Fechar", Color.FromArgb(30, 41, 59), Color.FromArgb(203, 213, 225), new Point(18, 614), new Size(424, 30), 9F, (s, ev) => this.Close());
            mainPanel.Controls.Add(btnClose);

            this.Controls.Add(mainPanel);

            RenderRecentConnections();
        }

        /// <summary>
        /// Shared factory for every flat-styled button here. The handler may be null, in which case
        /// no Click handler is attached.
        /// </summary>
        private static Button MakeBtn(string txt, Color bg, Color fg, Point loc, Size sz, float fontSz, EventHandler handler)
        {
            var b = new Button
            {
                Text = txt,
                BackColor = bg,
                ForeColor = fg,
                Location = loc,
                Size = sz,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", fontSz, FontStyle.Bold)
            };
            // With FlatStyle.Flat, a zero border size removes the outline, so only the background
            // colour marks the button.
            b.FlatAppearance.BorderSize = 0;
            if (handler != null) b.Click += handler;
            return b;
        }

        /// <summary>
        /// Whitespace at either end is trimmed, so a password with intentional leading or trailing
        /// spaces would not survive. An empty result is sent as an empty password.
        /// </summary>
        private string GetPassword()
        {
            return txtPassword != null ? txtPassword.Text.Trim() : "";
        }

        /// <summary>
        /// Entry point for the manual card. The typed text is sanitized first, and anything shorter
        /// than six characters after sanitizing is refused before any network call. The history-row
        /// and customer-computer paths call ExecuteConnect directly and skip this length check.
        /// </summary>
        private void BtnConnect_Click(object sender, EventArgs e)
        {
            string cleanId = RecentConnectionsManager.SanitizeId(txtTargetId != null ? txtTargetId.Text : "");
            if (string.IsNullOrWhiteSpace(cleanId) || cleanId.Length < 6)
            {
                MessageBox.Show("Por favor, digite um código ou ID válido do computador remoto.", "RenveLia Viewer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ExecuteConnect(cleanId, GetPassword());
        }

        /// <summary>
        /// Records the target in history and redraws the list before contacting the broker. A
        /// target therefore appears in the recent list even if the request later fails. All network
        /// work and polling happen on a pool thread. Every outcome re-enables the button through
        /// BeginInvoke: failure, rejection, timeout or exception. The one exception is approval,
        /// where StartNativeViewer takes over the button.
        /// </summary>
        private void ExecuteConnect(string cleanId, string pwd)
        {
            RecentConnectionsManager.RecordConnection(cleanId, null);
            RenderRecentConnections();

            if (btnConnect != null)
            {
                btnConnect.Enabled = false;
                btnConnect.Text = "⚡ Solicitando acesso...";
            }

            // Blocking HttpWebRequest calls and Thread.Sleep are used inside this task, so the UI
            // thread stays responsive while the task waits up to about a minute.
            Task.Run(() =>
            {
                try
                {
                    string baseUrl = ResolveSmartUrl(BrokerBaseUrl + "?action=technician_connect");
                    var ser = new JavaScriptSerializer();
                    var reqData = new Dictionary<string, object>
                    {
                        { "targetDeviceId", cleanId },
                        { "password", pwd ?? "" }
                    };

                    // A non-success HTTP status makes GetResponse throw a WebException. That lands
                    // in the outer catch and shows its message, not the broker's error body.
                    string respJson = HttpPost(baseUrl, ser.Serialize(reqData));
                    var resp = ser.Deserialize<Dictionary<string, object>>(respJson);

                    // A reply counts as failed when it cannot be parsed, lacks success, or has
                    // success false. The message falls back to a generic text unless the reply
                    // carries a nested error.message.
                    if (resp == null || !resp.ContainsKey("success") || !Convert.ToBoolean(resp["success"]))
                    {
                        string msg = "Não foi possível conectar ao computador.";
                        if (resp != null && resp.ContainsKey("error"))
                        {
                            var err = resp["error"] as Dictionary<string, object>;
                            if (err != null && err.ContainsKey("message"))
                                msg = err["message"].ToString();
                        }
                        // UI controls may only be touched on the thread that created them, so the
                        // reset and the message box are marshalled back with BeginInvoke.
                        this.BeginInvoke(new Action(() =>
                        {
                            if (btnConnect != null) { btnConnect.Enabled = true; btnConnect.Text = "Conectar ao Computador"; }
                            MessageBox.Show(msg, "RenveLia Viewer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }));
                        return;
                    }

                    // Missing sessionId, state or directToken fields become empty strings rather
                    // than failing here. An empty sessionId still produces a status URL, and
                    // EndSessionAsync later does nothing for it.
                    var dataObj = resp["data"] as Dictionary<string, object>;
                    string sessId = dataObj != null && dataObj.ContainsKey("sessionId") ? dataObj["sessionId"].ToString() : "";
                    string sessionState = dataObj != null && dataObj.ContainsKey("state") ? dataObj["state"].ToString() : "";
                    string directToken = dataObj != null && dataObj.ContainsKey("directToken") ? dataObj["directToken"].ToString() : "";

                    // Immediate approval skips polling entirely. For example, a target with no
                    // pending consent step may come back APPROVED on the first call.
                    if (sessionState == "APPROVED")
                    {
                        this.BeginInvoke(new Action(() =>
                        {
                            StartNativeViewer(sessId, directToken, cleanId, pwd);
                        }));
                        return;
                    }

                    // Poll status until approved or denied
                    for (int attempt = 0; attempt < 60; attempt++)
                    {
                        // Counts down from 60 to 1 across the 60 attempts. Each attempt sleeps one
                        // second plus the time of the status request, so the real wait can exceed
                        // 60 seconds.
                        int secLeft = 60 - attempt;
                        // The countdown lambda captures this iteration's secLeft, not the loop
                        // variable, so each queued update shows its own value.
                        this.BeginInvoke(new Action(() =>
                        {
                            if (btnConnect != null)
                                btnConnect.Text = "⏳ Aguardando autorização... (" + secLeft + "s)";
                        }));

                        Thread.Sleep(1000);

                        // The session id is escaped because it goes into the query string.
                        string statusUrl = ResolveSmartUrl(BrokerBaseUrl + "?action=session_status&sessionId=" + Uri.EscapeDataString(sessId));
                        // Network or parse errors on a single status check are swallowed and the
                        // loop simply tries again. Only the outer attempt limit ends polling in
                        // that case.
                        try
                        {
                            string statusJson = HttpGet(statusUrl);
                            var sResp = ser.Deserialize<Dictionary<string, object>>(statusJson);
                            if (sResp != null && sResp.ContainsKey("success") && Convert.ToBoolean(sResp["success"]))
                            {
                                var sData = sResp["data"] as Dictionary<string, object>;
                                string state = sData != null && sData.ContainsKey("state") ? sData["state"].ToString() : "";

                                // ACTIVE is accepted as well as APPROVED, so a session that moved
                                // on before this poll still opens the viewer. Any state not listed
                                // in either branch keeps the loop going.
                                if (state == "APPROVED" || state == "ACTIVE")
                                {
                                    this.BeginInvoke(new Action(() =>
                                    {
                                        StartNativeViewer(sessId, directToken, cleanId, pwd);
                                    }));
                                    return;
                                }
                                // A rejected or ended session stops polling at once with an
                                // informational message, rather than waiting out the timeout.
                                if (state == "REJECTED" || state == "ENDED")
                                {
                                    this.BeginInvoke(new Action(() =>
                                    {
                                        if (btnConnect != null) { btnConnect.Enabled = true; btnConnect.Text = "Conectar ao Computador"; }
                                        MessageBox.Show("O cliente recusou ou cancelou o pedido de conexão.", "RenveLia Viewer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    }));
                                    return;
                                }
                            }
                        }
                        catch { }
                    }

                    // Reached only when all 60 attempts pass without a decisive state.
                    this.BeginInvoke(new Action(() =>
                    {
                        if (btnConnect != null) { btnConnect.Enabled = true; btnConnect.Text = "Conectar ao Computador"; }
                        MessageBox.Show("Tempo esgotado. O cliente não autorizou a solicitação a tempo.", "RenveLia Viewer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }));
                }
                catch (Exception ex)
                {
                    // Catches failures from the initial request, including WebException for HTTP
                    // error statuses and parse errors on its reply.
                    this.BeginInvoke(new Action(() =>
                    {
                        if (btnConnect != null) { btnConnect.Enabled = true; btnConnect.Text = "Conectar ao Computador"; }
                        MessageBox.Show("Falha ao comunicar com o servidor: " + ex.Message, "RenveLia Viewer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }));
                }
            });
        }

        // --- HTTP HELPERS ---
        private static string HttpPost(string url, string jsonBody)
        {
            // The body is encoded once so that ContentLength matches the exact UTF-8 byte count,
            // which can differ from the string length for accented characters.
            byte[] data = Encoding.UTF8.GetBytes(jsonBody);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.ContentLength = data.Length;
            // Timeout is in milliseconds, so 12 seconds for the response.
            req.Timeout = 12000;
            // A null proxy bypasses any system proxy configuration and connects directly.
            req.Proxy = null;
            // Turning off Expect: 100-continue sends the body together with the headers, instead
            // of first waiting for the server's interim reply.
            req.ServicePoint.Expect100Continue = false;

            using (Stream s = req.GetRequestStream()) { s.Write(data, 0, data.Length); }
            using (WebResponse resp = req.GetResponse())
            using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            { return reader.ReadToEnd(); }
        }

        /// <summary>
        /// Same setup as HttpPost without a body, with a 10-second timeout. Non-success statuses
        /// throw WebException, and the callers catch it.
        /// </summary>
        private static string HttpGet(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = 10000;
            req.Proxy = null;
            req.ServicePoint.Expect100Continue = false;

            using (WebResponse resp = req.GetResponse())
            using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            { return reader.ReadToEnd(); }
        }
        // --- SMART URL RESOLVER (Hybrid Dev/Production) ---
        private static string ResolveSmartUrl(string originalUrl)
        {
            // Null or empty input is returned unchanged so callers need no separate check.
            if (string.IsNullOrEmpty(originalUrl)) return originalUrl;
            // Evaluated on every call, so each request decides afresh which host to use. It also
            // runs on the UI thread when the web-console button is clicked.
            bool localActive = LanbetraSecurity.LocalPanelAnswers(600);

            // Rewrites only the scheme-and-host prefix and keeps the path and query. When the
            // local panel answers, production URLs go to the local host; when it does not, any
            // local URL is sent back to production. In every other case the URL is returned
            // unchanged.
            if (localActive && originalUrl.Contains("suporte.remote-help.example"))
            {
                return originalUrl.Replace("https://suporte.remote-help.example", "http://localhost:3100");
            }
            else if (!localActive && originalUrl.Contains("localhost:3100"))
            {
                return originalUrl.Replace("http://localhost:3100", "https://suporte.remote-help.example");
            }
            return originalUrl;
        }


        /// <summary>
        /// Lets the shell pick the default browser. A launch failure is reported in a dialog
        /// instead of propagating to the click handler.
        /// </summary>
        private static void OpenWebUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível abrir o navegador: " + ex.Message, "RenveLia Viewer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        /// <summary>
        /// Places the customer selector in the gap above the manual card and builds the
        /// customer-computers panel at the same coordinates. It defers the customer download to the
        /// form's Load event.
        /// </summary>
        private void InitCustomerSelection(Panel mainPanel, Panel cardManual)
        {
            var lblCustSelect = new Label
            {
                Text = "SELECIONAR CLIENTE (PF / PJ) OU ACESSO AVULSO:",
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(18, 44),
                Size = new Size(424, 16)
            };
            mainPanel.Controls.Add(lblCustSelect);

            cboClients = new ComboBox
            {
                Location = new Point(18, 62),
                Size = new Size(424, 26),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.5F)
            };
            // The fixed first entry stands for standalone access by ID and password. Every index
            // shift elsewhere subtracts one to skip it.
            cboClients.Items.Add("⚡ Acesso Avulso (Conectar via ID e Senha)");
            cboClients.SelectedIndex = 0;
            // The lambda captures cardManual, so the handler can toggle that card without a field
            // for it.
            cboClients.SelectedIndexChanged += (s, ev) => OnClientSelectionChanged(cardManual);
            mainPanel.Controls.Add(cboClients);

            // Re-organize UI Panels so they don't overlap!
            cardManual.Location = new Point(18, 94);
            // Moving the card to y 94 and shrinking it to 224 makes it end at y 318. That leaves a
            // 10-pixel gap above the recent card at y 328.
            cardManual.Size = new Size(424, 224);

            pnlClientComputers = new Panel
            {
                Location = new Point(18, 94),
                Size = new Size(424, 186),
                BackColor = Color.FromArgb(30, 41, 59),
                Visible = false
            };
            var btnAddComp = MakeBtn("+ Cadastrar Equipamento", Color.FromArgb(37, 99, 235), Color.White, new Point(16, 8), new Size(392, 28), 8.5F, (s, ev) => ShowAddComputerModal());
            pnlClientComputers.Controls.Add(btnAddComp);

            // Named so that RenderClientComputersList can find it again through Controls by key
            // instead of holding a field.
            var pnlList = new Panel
            {
                Name = "pnlClientCompList",
                Location = new Point(16, 40),
                Size = new Size(392, 138),
                BackColor = Color.FromArgb(15, 23, 42),
                AutoScroll = true
            };
            pnlClientComputers.Controls.Add(pnlList);
            mainPanel.Controls.Add(pnlClientComputers);

            this.Load += (s, ev) => LoadRemoteClients(); // the list is dropped unless the combo box has its handle
        }

        /// <summary>
        /// Selecting index 0 shows the manual card, and any higher index shows the computers panel
        /// for that customer. For example, SelectedIndex 3 renders loadedClients[2]. The bounds
        /// check protects against an index with no loaded customer behind it.
        /// </summary>
        private void OnClientSelectionChanged(Panel cardManual)
        {
            bool isClient = (cboClients != null && cboClients.SelectedIndex > 0);
            if (cardManual != null) cardManual.Visible = !isClient;
            if (pnlClientComputers != null) pnlClientComputers.Visible = isClient;

            if (isClient)
            {
                int idx = cboClients.SelectedIndex - 1;
                if (idx >= 0 && idx < loadedClients.Count)
                {
                    RenderClientComputersList(loadedClients[idx]);
                }
            }
        }

        /// <summary>
        /// Downloads the customer list once in the background. Any failure is swallowed, which
        /// leaves only the standalone entry in the combo box.
        /// </summary>
        private void LoadRemoteClients()
        {
            Task.Run(() =>
            {
                try
                {
                    string url = ResolveSmartUrl("https://suporte.remote-help.example/api/customers");
                    using (WebClient client = new WebClient())
                    {
                        client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                        string json = client.DownloadString(url);
                        var ser = new JavaScriptSerializer();
                        var resp = ser.Deserialize<Dictionary<string, object>>(json);
                        if (resp != null && resp.ContainsKey("data"))
                        {
                            // The data field may arrive as an object array or an ArrayList,
                            // depending on the serializer runtime. Anything else leaves list null,
                            // and nothing is shown.
                            var list = resp["data"] as object[] ?? (resp["data"] as System.Collections.ArrayList)?.ToArray(); // Mono's serializer gives ArrayList
                            if (list != null)
                            {
                                var clients = new List<Dictionary<string, object>>();
                                foreach (var item in list)
                                {
                                    var d = item as Dictionary<string, object>;
                                    if (d != null) clients.Add(d);
                                }
                                // BeginInvoke needs a window handle, so the update is skipped when
                                // the combo box is disposed or not yet created.
                                if (cboClients != null && !cboClients.IsDisposed && cboClients.IsHandleCreated)
                                {
                                    cboClients.BeginInvoke(new Action(() =>
                                    {
                                        // The field and the combo items are replaced together on
                                        // the UI thread so their offset-by-one mapping cannot
                                        // drift.
                                        loadedClients = clients;
                                        cboClients.Items.Clear();
                                        cboClients.Items.Add("⚡ Acesso Avulso (Conectar via ID e Senha)");
                                        foreach (var c in clients)
                                        {
                                            string name = c.ContainsKey("name") ? c["name"].ToString() : "Cliente";
                                            string type = c.ContainsKey("type") ? c["type"].ToString() : "PJ";
                                            string compName = c.ContainsKey("companyName") && c["companyName"] != null ? c["companyName"].ToString() : "";
                                            // Missing name and type default to "Cliente" and "PJ".
                                            // The company name is added in parentheses only when
                                            // it is present and differs from the name. For
                                            // example, type PJ, name X and company Y give "[PJ] X
                                            // (Y)", while company X gives "[PJ] X".
                                            string display = string.Format("[{0}] {1}{2}", type, name, (!string.IsNullOrEmpty(compName) && compName != name) ? (" (" + compName + ")") : "");
                                            cboClients.Items.Add(display);
                                        }
                                    }));
                                }
                            }
                        }
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Clears the list at once on the UI thread, then fetches the customer's detail record in
        /// the background and rebuilds one row per computer. Fetch or parse errors are swallowed
        /// and leave the list empty. A null client, or one without an id, produces an empty id in
        /// the request path.
        /// </summary>
        private void RenderClientComputersList(Dictionary<string, object> client)
        {
            if (pnlClientComputers == null) return;
            var pnlList = pnlClientComputers.Controls["pnlClientCompList"] as Panel;
            if (pnlList == null) return;

            pnlList.Controls.Clear();

            string custId = client != null && client.ContainsKey("id") ? client["id"].ToString() : "";

            Task.Run(() =>
            {
                try
                {
                    string url = ResolveSmartUrl("https://suporte.remote-help.example/api/customers/" + Uri.EscapeDataString(custId));
                    using (WebClient wc = new WebClient())
                    {
                        wc.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                        string json = wc.DownloadString(url);
                        var ser = new JavaScriptSerializer();
                        var resp = ser.Deserialize<Dictionary<string, object>>(json);
                        if (resp != null && resp.ContainsKey("data"))
                        {
                            var customer = resp["data"] as Dictionary<string, object>;
                            if (customer != null)
                            {
                                // Computers may arrive as an object array or an ArrayList. A
                                // missing or unrecognised field becomes an empty array, so it
                                // shows the empty-state label instead of nothing.
                                var compsArr = customer.ContainsKey("computers") ? customer["computers"] as object[] ?? (customer["computers"] as System.Collections.ArrayList)?.ToArray() : null;
                                if (compsArr == null) compsArr = new object[0];

                                // Without a handle, BeginInvoke would throw, so results are
                                // dropped when the panel is gone.
                                if (!pnlList.IsDisposed && pnlList.IsHandleCreated)
                                {
                                    pnlList.BeginInvoke(new Action(() =>
                                    {
                                        // Suspended here, where both branches resume it.
                                        pnlList.SuspendLayout();
                                        pnlList.Controls.Clear();
                                        if (compsArr.Length == 0)
                                        {
                                            var lblEmpty = new Label
                                            {
                                                Text = "Nenhum computador cadastrado para este cliente.\nClique acima em [+ Cadastrar Equipamento].",
                                                Font = new Font("Segoe UI", 8F, FontStyle.Italic),
                                                ForeColor = Color.FromArgb(148, 163, 184),
                                                TextAlign = ContentAlignment.MiddleCenter,
                                                Dock = DockStyle.Fill
                                            };
                                            pnlList.Controls.Add(lblEmpty);
                                            pnlList.ResumeLayout();
                                            return;
                                        }

                                        // Rows are 42 pixels tall and spaced 46 apart from a
                                        // 4-pixel top margin. For example, the third row sits at y
                                        // 96. Entries that are not dictionaries are skipped
                                        // without taking up a slot.
                                        int y = 4;
                                        foreach (var compObj in compsArr)
                                        {
                                            var c = compObj as Dictionary<string, object>;
                                            if (c == null) continue;
                                            string cId = c.ContainsKey("id") ? c["id"].ToString() : "";
                                            string cLabel = c.ContainsKey("label") ? c["label"].ToString() : "Computador";
                                            string cHost = c.ContainsKey("hostname") ? c["hostname"].ToString() : "";
                                            string cOS = c.ContainsKey("osVersion") ? c["osVersion"].ToString() : "Windows";

                                            var row = new Panel
                                            {
                                                Location = new Point(4, y),
                                                Size = new Size(366, 42),
                                                BackColor = Color.FromArgb(30, 41, 59)
                                            };

                                            var lblName = new Label
                                            {
                                                Text = cLabel,
                                                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                                                ForeColor = Color.White,
                                                Location = new Point(8, 4),
                                                Size = new Size(240, 16),
                                                AutoEllipsis = true
                                            };
                                            row.Controls.Add(lblName);

                                            var lblOs = new Label
                                            {
                                                Text = (string.IsNullOrEmpty(cHost) ? "" : cHost + " • ") + cOS,
                                                Font = new Font("Segoe UI", 7.5F),
                                                ForeColor = Color.FromArgb(56, 189, 248),
                                                Location = new Point(8, 20),
                                                Size = new Size(240, 16),
                                                AutoEllipsis = true
                                            };
                                            row.Controls.Add(lblOs);

                                            var btnConn = MakeBtn("⚡ Conectar", Color.FromArgb(16, 185, 129), Color.White, new Point(256, 7), new Size(100, 26), 8F, (s, ev) =>
                                            {
                                                // The hostname is preferred over the record id as
                                                // the connection target. The password is read from
                                                // the manual card's field even though that card is
                                                // hidden while a customer is selected.
                                                string target = !string.IsNullOrEmpty(cHost) ? cHost : cId;
                                                ExecuteConnect(target, GetPassword());
                                            });
                                            row.Controls.Add(btnConn);

                                            pnlList.Controls.Add(row);
                                            y += 46;
                                        }
                                        pnlList.ResumeLayout();
                                    }));
                                }
                            }
                        }
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Works only while a real customer is selected, and returns silently otherwise. The
        /// customer is captured before the dialog opens, so the POST and the refresh target that
        /// customer even if the selection changes meanwhile.
        /// </summary>
        private void ShowAddComputerModal()
        {
            // Index 0 is the standalone entry and -1 means nothing selected, so both are refused.
            if (cboClients == null || cboClients.SelectedIndex <= 0) return;
            int idx = cboClients.SelectedIndex - 1;
            if (idx < 0 || idx >= loadedClients.Count) return;

            var client = loadedClients[idx];
            string custId = client.ContainsKey("id") ? client["id"].ToString() : "";

            using (Form prompt = new Form())
            {
                prompt.Width = 380;
                prompt.Height = 220;
                prompt.FormBorderStyle = FormBorderStyle.FixedDialog;
                prompt.Text = "Cadastrar Novo Equipamento";
                prompt.StartPosition = FormStartPosition.CenterParent;
                prompt.MaximizeBox = false;
                prompt.MinimizeBox = false;
                prompt.BackColor = Color.FromArgb(15, 23, 42);
                prompt.ForeColor = Color.White;

                var lblLabel = new Label { Left = 16, Top = 12, Width = 330, Text = "Nome do Equipamento (ex: Recepção 01):", Font = new Font("Segoe UI", 8.5F) };
                var txtLabel = new TextBox { Left = 16, Top = 32, Width = 330, Font = new Font("Segoe UI", 9.5F), BackColor = Color.FromArgb(30, 41, 59), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
                var lblHost = new Label { Left = 16, Top = 64, Width = 330, Text = "Hostname / ID da Máquina (ex: PC-RECEPCAO):", Font = new Font("Segoe UI", 8.5F) };
                var txtHost = new TextBox { Left = 16, Top = 84, Width = 330, Font = new Font("Segoe UI", 9.5F), BackColor = Color.FromArgb(30, 41, 59), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };

                var btnSave = MakeBtn("Salvar", Color.FromArgb(16, 185, 129), Color.White, new Point(166, 130), new Size(86, 30), 9F, (s, ev) => {
                    // Only the equipment name is required. An empty hostname is allowed and leaves
                    // the id as the connect target.
                    if (string.IsNullOrWhiteSpace(txtLabel.Text)) { MessageBox.Show("Informe o nome do equipamento.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    prompt.DialogResult = DialogResult.OK; prompt.Close();
                });
                var btnCancel = MakeBtn("Cancelar", Color.FromArgb(51, 65, 85), Color.White, new Point(260, 130), new Size(86, 30), 9F, (s, ev) => {
                    prompt.DialogResult = DialogResult.Cancel; prompt.Close();
                });

                prompt.Controls.Add(lblLabel);
                prompt.Controls.Add(txtLabel);
                prompt.Controls.Add(lblHost);
                prompt.Controls.Add(txtHost);
                prompt.Controls.Add(btnSave);
                prompt.Controls.Add(btnCancel);

                prompt.AcceptButton = btnSave;
                prompt.CancelButton = btnCancel;

                // The dialog and its text boxes are disposed at the end of the using block, so
                // their values must be copied before the background task starts.
                if (prompt.ShowDialog(this) == DialogResult.OK)
                {
                    // Read on the UI thread, before the dialog is disposed.
                    string label = txtLabel.Text.Trim(), hostname = txtHost.Text.Trim();
                    // osFamily and osVersion are always sent as fixed values, whatever the machine
                    // is.
                    Task.Run(() => {
                        try
                        {
                            string url = ResolveSmartUrl("https://suporte.remote-help.example/api/customers/" + Uri.EscapeDataString(custId) + "/computers");
                            var ser = new JavaScriptSerializer();
                            var reqObj = new Dictionary<string, object> {
                                { "label", label },
                                { "hostname", hostname },
                                { "osFamily", "windows" },
                                { "osVersion", "Windows" }
                            };

                            using (WebClient wc = new WebClient())
                            {
                                wc.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                                wc.UploadString(url, "POST", ser.Serialize(reqObj));
                            }

                            // The refresh goes through BeginInvoke because
                            // RenderClientComputersList touches controls. It re-fetches from the
                            // server instead of adding the row locally.
                            if (!this.IsDisposed && this.IsHandleCreated)
                            {
                                this.BeginInvoke(new Action(() => RenderClientComputersList(client)));
                            }
                        }
                        catch (Exception ex)
                        {
                            if (!this.IsDisposed && this.IsHandleCreated)
                                this.BeginInvoke(new Action(() => MessageBox.Show("Falha ao cadastrar o equipamento: " + ex.Message, "RenveLia Viewer", MessageBoxButtons.OK, MessageBoxIcon.Error)));
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Rebuilds every row from the manager's current list on each call. Every history change in
        /// this form calls it afterwards, for example after a record, rename, remove or clear.
        /// </summary>
        private void RenderRecentConnections()
        {
            if (pnlRecentList == null) return;
            pnlRecentList.SuspendLayout();
            // Child Location values are relative to the scrolled origin, so scrolling back to the
            // top first keeps the computed y values absolute.
            pnlRecentList.AutoScrollPosition = new Point(0, 0);
            pnlRecentList.Controls.Clear();

            // Null and empty lists both fall through to the single fill-docked hint label.
            List<RecentConnection> recents = RecentConnectionsManager.GetRecentConnections();
            if (recents == null || recents.Count == 0)
            {
                var lblEmpty = new Label
                {
                    Text = "Nenhuma conexão recente gravada.\nConecte-se a um computador para vê-lo aqui.",
                    Font = new Font("Segoe UI", 8.5F, FontStyle.Italic),
                    ForeColor = Color.FromArgb(148, 163, 184),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Dock = DockStyle.Fill
                };
                pnlRecentList.Controls.Add(lblEmpty);
                pnlRecentList.ResumeLayout();
                return;
            }

            int y = 4;
            foreach (RecentConnection conn in recents)
            {
                // Each row's handlers capture their own entry, so clicking one row never acts on
                // another.
                RecentConnection currentConn = conn;
                var row = new Panel
                {
                    Location = new Point(4, y),
                    Size = new Size(366, 48),
                    BackColor = Color.FromArgb(30, 41, 59),
                    Cursor = Cursors.Hand
                };

                var lblName = new Label
                {
                    Text = currentConn.ComputerName,
                    Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                    ForeColor = Color.White,
                    Location = new Point(8, 6),
                    Size = new Size(180, 18),
                    AutoEllipsis = true
                };

                var lblId = new Label
                {
                    Text = currentConn.FormattedId + " • " + currentConn.FormattedDate,
                    Font = new Font("Segoe UI", 7.5F),
                    ForeColor = Color.FromArgb(56, 189, 248),
                    Location = new Point(8, 25),
                    Size = new Size(180, 16),
                    AutoEllipsis = true
                };

                // Single click click-to-fill on the container
                Action fillTarget = () => {
                    if (txtTargetId != null)
                        txtTargetId.Text = currentConn.FormattedId;
                };

                // Clicking the row or either label fills the ID box with the formatted ID, while
                // the connect actions use the raw TargetId.
                row.Click += (s, e) => fillTarget();
                lblName.Click += (s, e) => fillTarget();
                lblId.Click += (s, e) => fillTarget();

                // Double click to rename
                lblName.DoubleClick += (s, e) => PromptRename(currentConn);

                // Context menu attached to the whole row
                var ctx = new ContextMenuStrip();
                // Connects straight to the stored TargetId, skipping the six-character check in
                // BtnConnect_Click.
                ctx.Items.Add("⚡ Conectar", null, (s, e) => { 
                    fillTarget(); 
                    ExecuteConnect(currentConn.TargetId, GetPassword()); 
                });
                ctx.Items.Add("📋 Copiar ID", null, (s, e) => {
                    try { Clipboard.SetText(currentConn.TargetId); } catch { }
                });
                ctx.Items.Add("✎ Renomear computador", null, (s, e) => PromptRename(currentConn));
                // Removing an entry redraws the whole list, which disposes of this row and its
                // menu.
                ctx.Items.Add("✕ Remover do histórico", null, (s, e) => {
                    RecentConnectionsManager.RemoveConnection(currentConn.TargetId);
                    RenderRecentConnections();
                });

                row.ContextMenuStrip = ctx;
                lblName.ContextMenuStrip = ctx;
                lblId.ContextMenuStrip = ctx;

                row.Controls.Add(lblName);
                row.Controls.Add(lblId);

                // Action: Conectar inline
                var btnConn = MakeBtn("⚡ Conectar", Color.FromArgb(16, 185, 129), Color.White, new Point(192, 10), new Size(96, 28), 8F, (s, e) => {
                    fillTarget();
                    ExecuteConnect(currentConn.TargetId, GetPassword());
                });
                row.Controls.Add(btnConn);

                // Action: Renomear
                var btnRen = MakeBtn("✎", Color.FromArgb(51, 65, 85), Color.FromArgb(226, 232, 240), new Point(292, 10), new Size(32, 28), 9F, (s, e) => PromptRename(currentConn));
                row.Controls.Add(btnRen);

                // Action: Excluir
                var btnDel = MakeBtn("✕", Color.FromArgb(51, 65, 85), Color.FromArgb(248, 113, 113), new Point(328, 10), new Size(32, 28), 8.5F, (s, e) => {
                    RecentConnectionsManager.RemoveConnection(currentConn.TargetId);
                    RenderRecentConnections();
                });
                row.Controls.Add(btnDel);

                pnlRecentList.Controls.Add(row);
                // Rows are 48 pixels tall with 52-pixel spacing, starting at 4. For example, the
                // third row sits at y 108.
                y += 52;
            }
            pnlRecentList.ResumeLayout();
        }

        /// <summary>
        /// A blank or whitespace-only name is ignored and keeps the old name. Otherwise the trimmed
        /// name is saved by TargetId and the list is redrawn.
        /// </summary>
        private void PromptRename(RecentConnection conn)
        {
            if (conn == null) return;
            using (Form prompt = new Form())
            {
                prompt.Width = 360;
                prompt.Height = 160;
                prompt.FormBorderStyle = FormBorderStyle.FixedDialog;
                prompt.Text = "Renomear Computador";
                prompt.StartPosition = FormStartPosition.CenterParent;
                prompt.MaximizeBox = false;
                prompt.MinimizeBox = false;
                prompt.BackColor = Color.FromArgb(15, 23, 42);
                prompt.ForeColor = Color.White;

                Label lblDesc = new Label { Left = 16, Top = 12, Width = 310, Text = "Nome amigável para " + conn.FormattedId + ":", Font = new Font("Segoe UI", 9F) };
                TextBox txtName = new TextBox { Left = 16, Top = 38, Width = 310, Text = conn.ComputerName, Font = new Font("Segoe UI", 9.5F), BackColor = Color.FromArgb(30, 41, 59), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
                
                Button btnSave = MakeBtn("Salvar", Color.FromArgb(16, 185, 129), Color.White, new Point(146, 78), new Size(86, 28), 9F, (s, ev) => { prompt.DialogResult = DialogResult.OK; prompt.Close(); });
                Button btnCancel = MakeBtn("Cancelar", Color.FromArgb(51, 65, 85), Color.White, new Point(240, 78), new Size(86, 28), 9F, (s, ev) => { prompt.DialogResult = DialogResult.Cancel; prompt.Close(); });

                prompt.Controls.Add(lblDesc);
                prompt.Controls.Add(txtName);
                prompt.Controls.Add(btnSave);
                prompt.Controls.Add(btnCancel);
                prompt.AcceptButton = btnSave;
                prompt.CancelButton = btnCancel;

                // The text box is read inside the using block, while the dialog is still alive.
                if (prompt.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(txtName.Text))
                {
                    RecentConnectionsManager.UpdateComputerName(conn.TargetId, txtName.Text.Trim());
                    RenderRecentConnections();
                }
            }
        }

        /// <summary>
        /// Restores the connect button to its idle text. Within this form only StartNativeViewer
        /// calls it; ExecuteConnect repeats the same two assignments inline.
        /// </summary>
        private void ResetConnectButton()
        {
            if (btnConnect != null)
            {
                btnConnect.Enabled = true;
                btnConnect.Text = "Conectar ao Computador";
            }
        }

        /// <summary>
        /// Runs on the UI thread after approval. It trades sessionId and directToken for a relay
        /// URL and ticket on a worker thread. Every failure path ends the broker session before
        /// showing the error. On success it opens RemoteDesktopForm without blocking and hands it a
        /// callback that ends the session.
        /// </summary>
        private void StartNativeViewer(string sessionId, string directToken, string targetId, string password)
        {
            if (btnConnect != null)
            {
                btnConnect.Enabled = false;
                btnConnect.Text = "Abrindo tela remota…";
            }

            Task.Run(() =>
            {
                string error = null;
                Uri relayUri = null;
                string ticket = null;

                try
                {
                    var ser = new JavaScriptSerializer();
                    var ticketReq = new Dictionary<string, object>
                    {
                        { "sessionId", sessionId },
                        { "directToken", directToken }
                    };
                    // The ticket request carries the directToken taken from the first connect
                    // reply, which may be empty if the broker left it out.
                    string respJson = HttpPost(ResolveSmartUrl(BrokerBaseUrl + "?action=relay_ticket"), ser.Serialize(ticketReq));
                    var data = ser.Deserialize<Dictionary<string, object>>(respJson);
                    var d = data != null && data.ContainsKey("data") ? data["data"] as Dictionary<string, object> : null;

                    if (d == null || !d.ContainsKey("relayUrl") || !d.ContainsKey("relayTicket"))
                    {
                        error = "O servidor não devolveu o acesso ao túnel de tela.";
                    }
                    else
                    {
                        ticket = d["relayTicket"].ToString();
                        // Only secure wss URLs are accepted, plus plain ws when the host is a
                        // loopback address. For example, a ws URL pointing at a remote host is
                        // refused and ends the session.
                        if (!Uri.TryCreate(d["relayUrl"].ToString(), UriKind.Absolute, out relayUri)
                            || !(string.Equals(relayUri.Scheme, "wss", StringComparison.OrdinalIgnoreCase)
                                 || (string.Equals(relayUri.Scheme, "ws", StringComparison.OrdinalIgnoreCase) && relayUri.IsLoopback)))
                        {
                            error = "Endereço do servidor de relay inválido (exige conexão segura wss://).";
                        }
                    }
                }
                catch (WebException wex)
                {
                    // HTTP error statuses arrive as WebException. The broker's own error.message
                    // is preferred when the body carries one.
                    error = ReadBrokerError(wex) ?? ("Falha ao comunicar com o servidor: " + wex.Message);
                }
                catch (Exception ex)
                {
                    error = "Falha ao abrir a tela remota: " + ex.Message;
                }

                // Both outcomes pass through here: the button is always reset, and then either the
                // session is ended or the viewer is opened.
                this.BeginInvoke(new Action(() =>
                {
                    ResetConnectButton();

                    if (error != null)
                    {
                        // Ends the session in the background before the blocking message box, so
                        // the end request does not wait on the user.
                        EndSessionAsync(sessionId);
                        MessageBox.Show(error, "RenveLia Viewer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // The window title uses the sanitized target. The callback lets the viewer end
                    // the broker session itself when it is done.
                    var viewer = new RemoteDesktopForm(relayUri, ticket, "Computador " + RecentConnectionsManager.SanitizeId(targetId), password, () => EndSessionAsync(sessionId));
                    viewer.Show();
                }));
            });
        }

        /// <summary>
        /// Returns the nested error.message from an HTTP error body, or null when there is no
        /// response, the body is not that shape, or reading fails. Null lets the caller fall back
        /// to the exception text.
        /// </summary>
        private static string ReadBrokerError(WebException ex)
        {
            try
            {
                // Timeouts and connection failures carry no response body, so there is nothing to
                // read.
                if (ex.Response == null) return null;
                using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                {
                    var ser = new JavaScriptSerializer();
                    var data = ser.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    var err = data != null && data.ContainsKey("error") ? data["error"] as Dictionary<string, object> : null;
                    return err != null && err.ContainsKey("message") ? err["message"].ToString() : null;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Fire-and-forget end request: the caller never waits, and any failure is ignored.
        /// </summary>
        private static void EndSessionAsync(string sessionId)
        {
            // An empty id means no session was ever created, so no request is sent.
            if (string.IsNullOrEmpty(sessionId)) return;
            Task.Run(() =>
            {
                try
                {
                    var ser = new JavaScriptSerializer();
                    var req = new Dictionary<string, object> { { "sessionId", sessionId } };
                    HttpPost(ResolveSmartUrl(BrokerBaseUrl + "?action=end"), ser.Serialize(req));
                }
                catch (Exception) { }
            });
        }
    }
}
