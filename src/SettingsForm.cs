/*
 * Copies the current LanbetraSettings values into a dialog's controls when it is built, and writes
 * them back when Save is clicked. The constructor builds every control first, then loads the
 * values. Save checks any newly typed password before it writes anything. The status label shows
 * whether a password is stored, and the feedback label reports the result of each Save.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MeshAssistant
{
    /// <summary>
    /// Dialog that edits LanbetraSettings. Nothing is written until Save is clicked, and Close
    /// discards unsaved changes.
    /// </summary>
    public class SettingsForm : Form
    {
        private CheckBox chkUnattended;
        private TextBox txtPassword;
        private TextBox txtConfirmPassword;
        private Label lblPasswordStatus;
        private CheckBox chkStartWithWindows;
        private ComboBox cmbPerformanceMode;
        private CheckBox chkShowRemoteCursor;
        private CheckBox chkFileTransfer;
        private CheckBox chkAudio;
        private CheckBox chkDebugMode;
        private Button btnOpenDebug;
        private Button btnSave;
        private Button btnCancel;
        private Label lblFeedback;

        public SettingsForm()
        {
            // InitializeComponent must run first, because LoadCurrentSettings writes to the
            // control fields it creates, and those fields are null until then.
            InitializeComponent();
            LoadCurrentSettings();
        }

        /// <summary>
        /// The groups are stacked with a running y offset of 14, 46, 221, 291, 429 and then 501 for
        /// the buttons, whose 32-pixel height ends at 533, inside the 560-pixel client area.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "RenveLia — Configurações Avançadas";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(460, 560);
            this.BackColor = Color.FromArgb(10, 37, 64);
            this.ForeColor = Color.White;
            this.ShowInTaskbar = false;

            int y = 14;

            Label lblHeader = new Label()
            {
                Text = "Configurações do RenveLia",
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(20, y),
                Size = new Size(420, 24)
            };
            this.Controls.Add(lblHeader);
            y += 32;

            GroupBox grpUnattended = new GroupBox()
            {
                Text = "Acesso Não Supervisionado",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 212, 255),
                Location = new Point(20, y),
                Size = new Size(420, 165)
            };
            this.Controls.Add(grpUnattended);

            chkUnattended = new CheckBox()
            {
                Text = "Permitir conexões não supervisionadas com senha",
                Font = new Font("Segoe UI", 9, FontStyle.Regular),
                ForeColor = Color.White,
                Location = new Point(16, 22),
                Size = new Size(380, 22)
            };
            chkUnattended.CheckedChanged += (s, e) => ToggleUnattendedFields();
            grpUnattended.Controls.Add(chkUnattended);

            Label lblPwd = new Label()
            {
                Text = "Definir senha de acesso:",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(203, 213, 225),
                Location = new Point(16, 50),
                Size = new Size(180, 18)
            };
            grpUnattended.Controls.Add(lblPwd);

            txtPassword = new TextBox()
            {
                UseSystemPasswordChar = true,
                Font = new Font("Segoe UI", 9),
                Location = new Point(16, 70),
                Size = new Size(185, 23),
                BackColor = Color.FromArgb(15, 23, 42),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            grpUnattended.Controls.Add(txtPassword);

            Label lblConf = new Label()
            {
                Text = "Confirmar senha:",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(203, 213, 225),
                Location = new Point(215, 50),
                Size = new Size(180, 18)
            };
            grpUnattended.Controls.Add(lblConf);

            txtConfirmPassword = new TextBox()
            {
                UseSystemPasswordChar = true,
                Font = new Font("Segoe UI", 9),
                Location = new Point(215, 70),
                Size = new Size(185, 23),
                BackColor = Color.FromArgb(15, 23, 42),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            grpUnattended.Controls.Add(txtConfirmPassword);

            lblPasswordStatus = new Label()
            {
                Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(16, 100),
                Size = new Size(385, 18)
            };
            grpUnattended.Controls.Add(lblPasswordStatus);

            Label lblHint = new Label()
            {
                Text = "O técnico poderá conectar automaticamente informando a senha cadastrada.",
                Font = new Font("Segoe UI", 8f),
                ForeColor = Color.FromArgb(253, 224, 71),
                Location = new Point(16, 122),
                Size = new Size(385, 34)
            };
            grpUnattended.Controls.Add(lblHint);

            y += 175;

            GroupBox grpSystem = new GroupBox()
            {
                Text = "Inicialização e Sistema",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 212, 255),
                Location = new Point(20, y),
                Size = new Size(420, 60)
            };
            this.Controls.Add(grpSystem);

            chkStartWithWindows = new CheckBox()
            {
                Text = "Iniciar RenveLia automaticamente com o Windows (Startup)",
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.White,
                Location = new Point(16, 24),
                Size = new Size(385, 22)
            };
            grpSystem.Controls.Add(chkStartWithWindows);

            y += 70;

            GroupBox grpRemote = new GroupBox()
            {
                Text = "Mídia, Controle e Otimização",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 212, 255),
                Location = new Point(20, y),
                Size = new Size(420, 130)
            };
            this.Controls.Add(grpRemote);

            Label lblPerf = new Label()
            {
                Text = "Modo de Vídeo:",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(203, 213, 225),
                Location = new Point(16, 24),
                Size = new Size(110, 20)
            };
            grpRemote.Controls.Add(lblPerf);

            cmbPerformanceMode = new ComboBox()
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 9),
                Location = new Point(130, 22),
                Size = new Size(270, 23)
            };
            cmbPerformanceMode.Items.AddRange(new string[] {
                "Velocidade (baixa latência / menor compressão)",
                "Equilibrado (recomendado)",
                "Qualidade (máxima nitidez / alta resolução)"
            });
            grpRemote.Controls.Add(cmbPerformanceMode);

            chkShowRemoteCursor = new CheckBox()
            {
                Text = "Visualizar cursor do mouse do computador hospedeiro",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.White,
                Location = new Point(16, 54),
                Size = new Size(385, 20)
            };
            grpRemote.Controls.Add(chkShowRemoteCursor);

            chkFileTransfer = new CheckBox()
            {
                Text = "Transferência de arquivos bidirecional (Protocolo 5)",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.White,
                Location = new Point(16, 76),
                Size = new Size(385, 20)
            };
            grpRemote.Controls.Add(chkFileTransfer);

            chkAudio = new CheckBox()
            {
                Text = "Transmissão de áudio (se suportado pelo canal)",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.White,
                Location = new Point(16, 98),
                Size = new Size(385, 20)
            };
            grpRemote.Controls.Add(chkAudio);

            y += 138;

            GroupBox grpDebug = new GroupBox()
            {
                Text = "Diagnóstico e Depuração (Debug)",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 212, 255),
                Location = new Point(20, y),
                Size = new Size(420, 62)
            };
            this.Controls.Add(grpDebug);

            chkDebugMode = new CheckBox()
            {
                Text = "Ativar modo de diagnóstico detalhado (Debug)",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.White,
                Location = new Point(16, 24),
                Size = new Size(260, 22)
            };
            grpDebug.Controls.Add(chkDebugMode);

            btnOpenDebug = new Button()
            {
                Text = "Ver Logs...",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                BackColor = Color.FromArgb(30, 58, 95),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                Location = new Point(285, 22),
                Size = new Size(120, 26)
            };
            btnOpenDebug.Click += (s, e) =>
            {
                using (DebugLogForm logForm = new DebugLogForm())
                {
                    logForm.ShowDialog(this);
                }
            };
            grpDebug.Controls.Add(btnOpenDebug);

            y += 72;

            lblFeedback = new Label()
            {
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(74, 222, 128),
                Location = new Point(20, y),
                Size = new Size(240, 32),
                Visible = false
            };
            this.Controls.Add(lblFeedback);

            btnSave = new Button()
            {
                Text = "Salvar",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                BackColor = Color.FromArgb(0, 102, 255),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                Location = new Point(265, y),
                Size = new Size(85, 32)
            };
            btnSave.Click += (s, e) => SaveSettings();
            this.Controls.Add(btnSave);

            btnCancel = new Button()
            {
                Text = "Fechar",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                BackColor = Color.FromArgb(30, 58, 95),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                Location = new Point(355, y),
                Size = new Size(85, 32)
            };
            btnCancel.Click += (s, e) => this.Close();
            this.Controls.Add(btnCancel);
        }

        private void LoadCurrentSettings()
        {
            chkUnattended.Checked = LanbetraSettings.UnattendedAccessEnabled;
            chkStartWithWindows.Checked = LanbetraSettings.StartWithWindows;
            // Only indexes -1 to 2 are valid here, since the list holds three modes; any other
            // stored value makes this assignment throw.
            cmbPerformanceMode.SelectedIndex = LanbetraSettings.PerformanceMode;
            chkShowRemoteCursor.Checked = LanbetraSettings.ShowRemoteCursor;
            chkFileTransfer.Checked = LanbetraSettings.FileTransferEnabled;
            chkAudio.Checked = LanbetraSettings.AudioEnabled;
            chkDebugMode.Checked = LanbetraSettings.DebugMode;
            UpdatePasswordStatus();
            // Called explicitly because setting Checked raises CheckedChanged only when the value
            // changes, so a stored false would otherwise leave both password boxes enabled.
            ToggleUnattendedFields();
        }

        private void UpdatePasswordStatus()
        {
            // Reflects what is stored, not what is typed in the boxes, which is why SaveSettings
            // calls it again after writing.
            if (LanbetraSettings.HasUnattendedPassword())
            {
                lblPasswordStatus.Text = "Status: Senha não supervisionada configurada.";
                lblPasswordStatus.ForeColor = Color.FromArgb(74, 222, 128);
            }
            else
            {
                lblPasswordStatus.Text = "Status: Nenhuma senha configurada no momento.";
                lblPasswordStatus.ForeColor = Color.FromArgb(248, 113, 113);
            }
        }

        private void ToggleUnattendedFields()
        {
            bool enabled = chkUnattended.Checked;
            txtPassword.Enabled = enabled;
            txtConfirmPassword.Enabled = enabled;
        }

        private void SaveSettings()
        {
            // 1. Processar Senha Não Supervisionada
            if (chkUnattended.Checked && !string.IsNullOrEmpty(txtPassword.Text))
            {
                // An empty password box skips this block, so any stored password is kept while the
                // other options are still saved.
                if (txtPassword.Text != txtConfirmPassword.Text)
                {
                    lblFeedback.Text = "As senhas não conferem!";
                    lblFeedback.ForeColor = Color.FromArgb(248, 113, 113);
                    lblFeedback.Visible = true;
                    // Returning here writes no setting at all, including the checkboxes, until the
                    // error is corrected.
                    return;
                }
                // For example, "abc" typed in both boxes passes the match check but fails here,
                // with a length of 3.
                if (txtPassword.Text.Length < 4)
                {
                    lblFeedback.Text = "A senha deve ter ao menos 4 caracteres.";
                    lblFeedback.ForeColor = Color.FromArgb(248, 113, 113);
                    lblFeedback.Visible = true;
                    return;
                }
                LanbetraSettings.SetUnattendedPassword(txtPassword.Text);
                // Clearing both boxes means a later Save with them left empty does not store the
                // password again.
                txtPassword.Text = string.Empty;
                txtConfirmPassword.Text = string.Empty;
            }

            // 2. Salvar demais preferências e opções
            LanbetraSettings.UnattendedAccessEnabled = chkUnattended.Checked;
            LanbetraSettings.StartWithWindows = chkStartWithWindows.Checked;
            LanbetraSettings.PerformanceMode = cmbPerformanceMode.SelectedIndex;
            LanbetraSettings.ShowRemoteCursor = chkShowRemoteCursor.Checked;
            LanbetraSettings.FileTransferEnabled = chkFileTransfer.Checked;
            LanbetraSettings.AudioEnabled = chkAudio.Checked;
            LanbetraSettings.DebugMode = chkDebugMode.Checked;

            UpdatePasswordStatus();
            lblFeedback.Text = "Configurações salvas!";
            lblFeedback.ForeColor = Color.FromArgb(74, 222, 128);
            lblFeedback.Visible = true;
        }
    }
}
