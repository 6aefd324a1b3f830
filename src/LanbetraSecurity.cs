using System;
using System.Net.Sockets;

namespace MeshAssistant
{
    /// <summary>
    /// Endereços fixos do painel de suporte usados pelo viewer.
    /// </summary>
    public static class LanbetraSecurity
    {
        /// <summary>
        /// Central de suporte na web. ResolveSmartUrl troca o host pelo painel local quando ele está ativado nas configurações e responde.
        /// </summary>
        public const string ViewerDashboardUrl = "https://suporte.remote-help.example/";

        /// <summary>
        /// Whether the local panel is turned on in the settings and 127.0.0.1:3100 accepts a
        /// connection within timeoutMs. Blocks the caller for up to that long; disposing the
        /// client abandons an attempt that is still pending.
        /// </summary>
        public static bool LocalPanelAnswers(int timeoutMs)
        {
            if (!LanbetraSettings.LocalPanelEnabled) return false;
            try
            {
                using (var tc = new TcpClient())
                {
                    var iar = tc.BeginConnect("127.0.0.1", 3100, null, null);
                    if (!iar.AsyncWaitHandle.WaitOne(timeoutMs)) return false;
                    // The wait also ends when the connect is refused; EndConnect then throws.
                    tc.EndConnect(iar);
                    return true;
                }
            }
            catch (Exception) { return false; }
        }
    }
}
