using System;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MeshAssistant
{
    /// <summary>
    /// Configurações do RenveLia em HKCU\Software\RenveLia, lidas e gravadas a cada acesso.
    /// A senha não supervisionada nunca é guardada: só um salt aleatório e o SHA-256 de salt e senha.
    /// </summary>
    public static class LanbetraSettings
    {
        public const string RegistrySubKey = @"Software\RenveLia";
        private const string RunSubKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValueName = "RenveLia";

        public static int PerformanceMode
        {
            get { return ReadInt("PerformanceMode", 1); }
            set { WriteValue("PerformanceMode", value, RegistryValueKind.DWord); }
        }

        public static bool UnattendedAccessEnabled
        {
            get { return ReadInt("UnattendedAccessEnabled", 0) != 0; }
            set { WriteValue("UnattendedAccessEnabled", value ? 1 : 0, RegistryValueKind.DWord); }
        }

        public static bool ShowRemoteCursor
        {
            get { return ReadInt("ShowRemoteCursor", 0) != 0; }
            set { WriteValue("ShowRemoteCursor", value ? 1 : 0, RegistryValueKind.DWord); }
        }

        public static bool FileTransferEnabled
        {
            get { return ReadInt("FileTransferEnabled", 0) != 0; }
            set { WriteValue("FileTransferEnabled", value ? 1 : 0, RegistryValueKind.DWord); }
        }

        public static bool AudioEnabled
        {
            get { return ReadInt("AudioEnabled", 0) != 0; }
            set { WriteValue("AudioEnabled", value ? 1 : 0, RegistryValueKind.DWord); }
        }

        public static bool DebugMode
        {
            get { return ReadInt("DebugMode", 0) != 0; }
            set { WriteValue("DebugMode", value ? 1 : 0, RegistryValueKind.DWord); }
        }

        /// <summary>Painel de suporte local (desenvolvimento) em 127.0.0.1:3100; desligado, o viewer
        /// só usa a central pública, seja qual for o processo que escute nessa porta.</summary>
        public static bool LocalPanelEnabled
        {
            get { return ReadInt("LocalPanelEnabled", 0) != 0; }
            set { WriteValue("LocalPanelEnabled", value ? 1 : 0, RegistryValueKind.DWord); }
        }

        public static bool StartWithWindows
        {
            get
            {
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunSubKey, false))
                    {
                        return key != null && key.GetValue(RunValueName) != null;
                    }
                }
                catch (Exception) { return false; }
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunSubKey))
                    {
                        if (value) key.SetValue(RunValueName, Application.ExecutablePath, RegistryValueKind.String);
                        else key.DeleteValue(RunValueName, false);
                    }
                }
                catch (Exception) { }
            }
        }

        public static void SetUnattendedPassword(string password)
        {
            byte[] salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            WriteValue("UnattendedPasswordSalt", Convert.ToBase64String(salt), RegistryValueKind.String);
            WriteValue("UnattendedPasswordHash", Convert.ToBase64String(HashPassword(salt, password)), RegistryValueKind.String);
        }

        public static bool HasUnattendedPassword()
        {
            return ReadString("UnattendedPasswordSalt") != null && ReadString("UnattendedPasswordHash") != null;
        }

        public static bool VerifyUnattendedPassword(string candidate)
        {
            try
            {
                string salt = ReadString("UnattendedPasswordSalt");
                string hash = ReadString("UnattendedPasswordHash");
                if (salt == null || hash == null || candidate == null) return false;
                return Convert.ToBase64String(HashPassword(Convert.FromBase64String(salt), candidate)) == hash;
            }
            catch (Exception) { return false; }
        }

        private static byte[] HashPassword(byte[] salt, string password)
        {
            byte[] pwd = Encoding.UTF8.GetBytes(password ?? "");
            byte[] data = new byte[salt.Length + pwd.Length];
            Buffer.BlockCopy(salt, 0, data, 0, salt.Length);
            Buffer.BlockCopy(pwd, 0, data, salt.Length, pwd.Length);
            using (var sha = SHA256.Create()) return sha.ComputeHash(data);
        }

        private static int ReadInt(string name, int fallback)
        {
            object v = ReadValue(name);
            return v is int ? (int)v : fallback;
        }

        private static string ReadString(string name)
        {
            return ReadValue(name) as string;
        }

        /// <summary>The stored value, or null when the key, the value or the registry is missing.</summary>
        private static object ReadValue(string name)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistrySubKey, false))
                {
                    return key != null ? key.GetValue(name) : null;
                }
            }
            catch (Exception) { return null; }
        }

        private static void WriteValue(string name, object value, RegistryValueKind kind)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistrySubKey))
                {
                    key.SetValue(name, value, kind);
                }
            }
            catch (Exception) { }
        }
    }
}
