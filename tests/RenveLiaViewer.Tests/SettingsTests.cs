/*
 * Tests the settings dialog and what it stores. xUnit builds a new instance for each fact, so the
 * constructor resets the program's registry values and deletes the debug log before every test.
 * SettingsForm is driven through its private controls, reached with Ui.Field on the shared UI
 * thread. The stored results are then read back through LanbetraSettings and the registry. Save
 * returns the feedback label's text, so a test can assert the outcome of a click directly. Other
 * facts check unattended authorization from a request dictionary, and what the log viewer shows
 * once DebugMode is on.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MeshAssistant.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Clearing values and the log file here stops passwords, options or log lines from an
        /// earlier test from leaking into this one.
        /// </summary>
        public SettingsTests()
        {
            Ui.ResetRegistry();
            File.Delete(DebugLogManager.LogFilePath);
        }

        private static SettingsForm OpenSettings()
        {
            // The form is created and shown inside Ui.Run, so its controls belong to the UI
            // thread, and every later read or write of them must also go through Ui.Run.
            return Ui.Run(() => { var f = new SettingsForm(); f.Show(); return f; });
        }

        private static string Save(SettingsForm form, bool unattended, string password, string confirm)
        {
            // Filling the fields, clicking and reading the label happen in one call on the UI
            // thread, so the label text returned is the one this click's handler left.
            return Ui.Run(() =>
            {
                Ui.Field<CheckBox>(form, "chkUnattended").Checked = unattended;
                Ui.Field<TextBox>(form, "txtPassword").Text = password;
                Ui.Field<TextBox>(form, "txtConfirmPassword").Text = confirm;
                Ui.Field<Button>(form, "btnSave").PerformClick();
                return Ui.Field<Label>(form, "lblFeedback").Text;
            });
        }

        [Fact]
        public void TheDialogSavesThePasswordAndOptions()
        {
            SettingsForm form = OpenSettings();
            Ui.Run(() =>
            {
                // Index 1 is the dialog's starting performance mode; the refusal test expects the
                // same value to stay stored when nothing is saved.
                Assert.Equal(1, Ui.Field<ComboBox>(form, "cmbPerformanceMode").SelectedIndex);
                Ui.Field<ComboBox>(form, "cmbPerformanceMode").SelectedIndex = 2;
                Ui.Field<CheckBox>(form, "chkStartWithWindows").Checked = true;
                Ui.Field<CheckBox>(form, "chkShowRemoteCursor").Checked = true;
                Ui.Field<CheckBox>(form, "chkDebugMode").Checked = true;
            });
            // After a successful save the password box is emptied, which the next line checks.
            Assert.Equal("Configurações salvas!", Save(form, true, "s3nha", "s3nha"));
            Assert.Equal("", Ui.Run(() => Ui.Field<TextBox>(form, "txtPassword").Text));
            Assert.True(LanbetraSettings.UnattendedAccessEnabled);
            Assert.True(LanbetraSettings.VerifyUnattendedPassword("s3nha"));
            // Verification is case-sensitive: "S3nha" differs from "s3nha" by one letter's case
            // and is refused.
            Assert.False(LanbetraSettings.VerifyUnattendedPassword("S3nha"));
            Assert.Equal(2, LanbetraSettings.PerformanceMode);
            // AudioEnabled was never ticked, so it must still be false after the reset.
            Assert.True(LanbetraSettings.ShowRemoteCursor && LanbetraSettings.DebugMode && !LanbetraSettings.AudioEnabled);
            // Ticking start-with-Windows writes the executable path as a value under the current
            // user's Run key.
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal(Application.ExecutablePath, run.GetValue("RenveLia"));
            // Every value under the settings subkey is checked, so the password must be stored in
            // some form other than its plain text.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(LanbetraSettings.RegistrySubKey))
                foreach (string name in key.GetValueNames())
                    Assert.NotEqual("s3nha", key.GetValue(name) as string);

            // A blank password keeps the stored one; unticking start-up removes the Run value.
            Ui.Run(() => Ui.Field<CheckBox>(form, "chkStartWithWindows").Checked = false);
            // Both password boxes are blank here, and the save still succeeds with the earlier
            // password kept.
            Save(form, true, "", "");
            Assert.True(LanbetraSettings.VerifyUnattendedPassword("s3nha"));
            Assert.False(LanbetraSettings.StartWithWindows);
            Ui.Run(() => form.Close());
        }

        [Fact]
        public void TheDialogRefusesPasswordsThatDifferOrAreTooShortAndSavesNothing()
        {
            SettingsForm form = OpenSettings();
            Ui.Run(() => Ui.Field<ComboBox>(form, "cmbPerformanceMode").SelectedIndex = 0);
            // Both entries are 4 characters long, so the mismatch is the only reason for this
            // refusal.
            Assert.Equal("As senhas não conferem!", Save(form, true, "abcd", "abce"));
            // The two entries match but have 3 characters, so this refusal comes from the minimum
            // length of 4.
            Assert.Equal("A senha deve ter ao menos 4 caracteres.", Save(form, true, "abc", "abc"));
            Assert.False(LanbetraSettings.HasUnattendedPassword());
            Assert.False(LanbetraSettings.UnattendedAccessEnabled);
            // PerformanceMode keeps its default of 1 even though 0 was selected, which shows that
            // a refused save stores none of the options.
            Assert.Equal(1, LanbetraSettings.PerformanceMode);
            Ui.Run(() => form.Close());
        }

        [Fact]
        public void UnattendedAccessNeedsTheSettingAndTheStoredPassword()
        {
            // The password is stored while UnattendedAccessEnabled is still false after the reset,
            // so the first attempt below must fail.
            LanbetraSettings.SetUnattendedPassword("chave-123");
            var request = new Dictionary<string, object> { { "password", 1234 }, { "accessKey", "chave-123" } };
            // The "password" entry is an integer, not a string, so approval at the next attempt
            // rests on "accessKey" matching the stored password.
            Assert.False(UnattendedAccessManager.TryAuthorizeFromDictionary(request));
            LanbetraSettings.UnattendedAccessEnabled = true;
            Assert.True(UnattendedAccessManager.TryAuthorizeFromDictionary(request));
            // "chave-12" is one character short of the stored password.
            Assert.False(UnattendedAccessManager.TryAuthorizeFromDictionary(new Dictionary<string, object> { { "password", "chave-12" } }));
            Assert.False(UnattendedAccessManager.IsPasswordValid(""));
        }

        [Fact]
        public void DebugModeWritesTheLogThatTheLogViewerShows()
        {
            // DebugMode is off at this point, so this line must not create the log file.
            DebugLogManager.Log("TESTE", "antes");
            Assert.False(File.Exists(DebugLogManager.LogFilePath));
            LanbetraSettings.DebugMode = true;
            DebugLogManager.LogException("TESTE", "falhou", new IOException("disco cheio"));

            SettingsForm form = OpenSettings();
            // Post queues the click without waiting, because the button opens a window that Ui.Run
            // would block on; WaitForForm then finds it.
            Ui.Post(() => Ui.Field<Button>(form, "btnOpenDebug").PerformClick());
            Form viewer = Ui.WaitForForm(f => f is DebugLogForm);
            // The viewer's first control holds the log text.
            string shown = Ui.Run(() => viewer.Controls[0].Text);
            Assert.Contains("[TESTE] falhou", shown);
            Assert.Contains("disco cheio", shown);
            // The line logged before DebugMode was enabled must not appear.
            Assert.DoesNotContain("antes", shown);
            Ui.Run(() => { viewer.Close(); form.Close(); });
        }
    }
}
