using System;
using System.IO;

namespace MeshAssistant
{
    /// <summary>
    /// Log de diagnóstico em arquivo. Só grava enquanto LanbetraSettings.DebugMode está ativo, e
    /// nunca lança exceção para quem chama.
    /// </summary>
    public static class DebugLogManager
    {
        private static readonly object sync = new object();

        public static string LogFilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenveLia", "debug.log"); }
        }

        public static void Log(string category, string message)
        {
            try
            {
                if (!LanbetraSettings.DebugMode) return;
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + category + "] " + message + Environment.NewLine;
                lock (sync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                    File.AppendAllText(LogFilePath, line);
                }
            }
            catch (Exception) { }
        }

        public static void LogException(string category, string message, Exception exception)
        {
            Log(category, message + (exception != null ? ": " + exception.ToString().Replace(Environment.NewLine, " | ") : ""));
        }
    }
}
