/*
 * Shows a fixed-size dialog with a read-only version history and two buttons, one opening a web
 * changelog page and one closing the form. InitializeComponent builds every control in code at
 * absolute positions inside a padded panel and fills the text box from BuildChangelogText. The web
 * button picks a local or a public page from the result of a probe, then hands the address to the
 * shell.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace MeshAssistant
{
    /// <summary>
    /// Janela de Modal do Histórico de Atualizações (Changelog) detalhado em formato técnico versionado.
    /// </summary>
    public class ChangelogForm : Form
    {
        public ChangelogForm()
        {
            // Every control is created in InitializeComponent, so without this call the form would
            // open empty.
            InitializeComponent();
        }

        /// <summary>
        /// Positions are hand-fitted to the 520x560 client area. The 484-pixel text box and footer
        /// run from x=18 to x=502, leaving an 18-pixel margin on each side. The two buttons share
        /// the row at y=468 (350 + 8 gap + 126 = 484). Changing ClientSize means moving these by
        /// hand.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "RenveLia — Histórico de Versões & Novidades v0.5.0";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = true;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(520, 560);
            this.BackColor = Color.FromArgb(15, 23, 42);
            this.ForeColor = Color.White;

            Panel mainPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(15, 23, 42),
                Padding = new Padding(18)
            };

            Label headerLbl = new Label
            {
                Text = "RenveLia — Notas de Versão",
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(18, 14),
                Size = new Size(300, 28)
            };
            mainPanel.Controls.Add(headerLbl);

            Label versionBadge = new Label
            {
                Text = "v0.5.0 (Atual)",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.FromArgb(16, 185, 129),
                TextAlign = ContentAlignment.MiddleRight,
                Location = new Point(320, 16),
                Size = new Size(182, 24)
            };
            mainPanel.Controls.Add(versionBadge);

            TextBox txtContent = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = Color.FromArgb(241, 245, 249),
                Font = new Font("Consolas", 9.5f),
                Location = new Point(18, 48),
                Size = new Size(484, 410),
                BorderStyle = BorderStyle.FixedSingle,
                Text = BuildChangelogText()
            };
            mainPanel.Controls.Add(txtContent);

            Button btnWeb = new Button
            {
                Text = "Ver Changelog Completo no Painel Web",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                BackColor = Color.FromArgb(37, 99, 235),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(18, 468),
                Size = new Size(350, 38)
            };
            btnWeb.FlatAppearance.BorderSize = 0;
            btnWeb.Click += (s, e) => OpenChangelogWeb();
            mainPanel.Controls.Add(btnWeb);

            Button btnClose = new Button
            {
                Text = "Fechar",
                Font = new Font("Segoe UI", 9),
                BackColor = Color.FromArgb(51, 65, 85),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(376, 468),
                Size = new Size(126, 38)
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (s, e) => this.Close();
            mainPanel.Controls.Add(btnClose);

            Label footerLbl = new Label
            {
                Text = "Suporte Oficial: (11) 90000-0000 • suporte.example",
                Font = new Font("Segoe UI", 8),
                ForeColor = Color.FromArgb(148, 163, 184),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(18, 516),
                Size = new Size(484, 20)
            };
            mainPanel.Controls.Add(footerLbl);

            this.Controls.Add(mainPanel);
        }

        /// <summary>
        /// Returns one fixed verbatim string. Its lines carry no code indentation because any
        /// leading spaces would show in the text box.
        /// </summary>
        private static string BuildChangelogText()
        {
            return @"========================================================
  RENVELIA — HISTÓRICO DE VERSÕES E ATUALIZAÇÕES
========================================================

[v0.5.0] — 05/11/2026 (Versão Atual)
--------------------------------------------------------
• SEGURANÇA: Criptografia AES-256-CBC nas URLs de broker,
  endpoints da API, chaves de registro e nomes de mutex.
• SEGURANÇA: Validação de senha mestra com SHA-256 + salt;
  eliminação de senhas em texto puro e botões desprotegidos.
• CONECTIVIDADE: Multi-endpoint broker com fallback
  inteligente (local 127.0.0.1:4000 e nuvem oficial).
• VIEWER: Campo de senha opcional para conexões não supervisionadas
  e histórico de conexões recentes com reconexão rápida.
• VERSIONAMENTO: Telas dedicadas de Changelog no executável
  e no painel web (/versoes).

[v0.2.3] — 05/11/2026
--------------------------------------------------------
• ACESSO NÃO SUPERVISIONADO: Suporte a senha corporativa
  no cliente para acesso remoto sem confirmação na tela.
• IDENTIFICAÇÃO: Geração e persistência de ID permanente
  de 9 dígitos no registro do Windows.
• VIEWER DEDICADO: Lançamento do RenveLiaViewer.exe.

[v0.2.2] — 04/11/2026
--------------------------------------------------------
• BANCO DE DADOS: Migração para MySQL Hostinger direto.
• CENTRAL DE SUPORTE: Gerenciamento de clientes e máquinas.

[v0.2.1] — 03/11/2026
--------------------------------------------------------
• CONSENTIMENTO: Tela com contador regressivo de 60s.
• PRIVACIDADE: Barra persistente com telefone oficial.

[v0.1.0] — 01/11/2026
--------------------------------------------------------
• MVP inicial do Suporte Remoto Windows.
";
        }

        /// <summary>
        /// Static, so the click lambda can call it without form state. A failure to launch the
        /// browser is shown as a warning instead of being thrown to the click handler.
        /// </summary>
        private static void OpenChangelogWeb()
        {
            string target = "http://localhost:3100/versoes";
            // Blocks the calling UI thread for up to 800 ms.
            bool localUp = LanbetraSecurity.LocalPanelAnswers(800);

            if (!localUp)
            {
                // The public panel is used when the local panel is off, or the probe times out or throws.
                target = "https://suporte.example/versoes";
            }

            try
            {
                // UseShellExecute = true lets the shell open the URL in the default browser;
                // without it, Process.Start would try to run the URL as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível abrir o navegador: " + ex.Message, "RenveLia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
