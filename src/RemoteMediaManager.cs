using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MeshAssistant
{
    /// <summary>
    /// Gerencia opções de exibição do cursor remoto, streaming de áudio e otimização dinâmica
    /// de qualidade das imagens durante o controle remoto.
    /// </summary>
    public static class RemoteMediaManager
    {
        /// <summary>
        /// Runs once per AppDomain. Optimizer is get-only, so every caller shares this one
        /// instance.
        /// </summary>
        static RemoteMediaManager()
        {
            Optimizer = DeltaFrameOptimizer.Default;
        }

        /// <summary>
        /// Status do streaming de áudio da sessão remota ativa.
        /// </summary>
        public static bool IsAudioStreamingActive { get; private set; }

        /// <summary>
        /// Motor centralizado de otimização de frames e configurações de performance em tempo real.
        /// </summary>
        public static DeltaFrameOptimizer Optimizer { get; }

        /// <summary>
        /// Inicializa a sessão de áudio, caso suportado e habilitado.
        /// </summary>
        public static void InitializeAudioSession(bool channelSupported)
        {
            // Both the setting and channel support are required. Otherwise the flag is cleared
            // even if a session was active.
            if (!LanbetraSettings.AudioEnabled || !channelSupported)
            {
                IsAudioStreamingActive = false;
                return;
            }

            IsAudioStreamingActive = true;
        }

        /// <summary>
        /// Encerra a sessão de áudio remota.
        /// </summary>
        public static void StopAudioSession()
        {
            IsAudioStreamingActive = false;
        }

        /// <summary>
        /// Retorna se o host deve habilitar a captura do cursor para enviar estado/forma ao viewer.
        /// </summary>
        public static bool ShouldRenderHostCursor()
        {
            return LanbetraSettings.ShowRemoteCursor;
        }

        /// <summary>
        /// Desenha o ícone do cursor do Windows na imagem capturada.
        /// </summary>
        public static void DrawCursorOnBitmap(Graphics g, Point offset)
        {
            // The setting is checked on each draw, so changing it mid-session takes effect on the
            // next captured frame.
            if (!LanbetraSettings.ShowRemoteCursor || g == null)
                return;

            try
            {
                // Cursor.Position is in screen coordinates. Subtracting the capture origin maps it
                // to bitmap pixels, e.g. screen (2000, 300) with offset (1920, 0) draws at (80,
                // 300).
                Point currentPos = Cursor.Position;
                currentPos.X -= offset.X;
                currentPos.Y -= offset.Y;

                // Cursor.Current is only this application's cursor; GetCursorInfo gives the shape
                // on screen, drawn at its own size with its hotspot on the mapped point.
                CURSORINFO info = new CURSORINFO { cbSize = Marshal.SizeOf(typeof(CURSORINFO)) };
                ICONINFO icon;
                if (GetCursorInfo(ref info) && GetIconInfo(info.hCursor, out icon))
                {
                    if (icon.hbmMask != IntPtr.Zero) DeleteObject(icon.hbmMask);
                    if (icon.hbmColor != IntPtr.Zero) DeleteObject(icon.hbmColor);
                    IntPtr hdc = g.GetHdc();
                    try { DrawIconEx(hdc, currentPos.X - icon.xHotspot, currentPos.Y - icon.yHotspot, info.hCursor, 0, 0, 0, IntPtr.Zero, DI_NORMAL); }
                    finally { g.ReleaseHdc(hdc); }
                }
            }
            catch (Exception)
            {
                // Silencia problemas gráficos de desenho de cursor em sessões protegidas.
            }
        }

        /// <summary>
        /// Calcula nível de qualidade JPEG de forma delegada ao Optimizer.
        /// </summary>
        public static int GetOptimalJpegQuality(int changedTiles, int totalTiles, long pendingBytes)
        {
            // The mode is read on every call, so ApplyPerformanceMode affects the next computed
            // quality.
            return Optimizer.ComputeAdaptiveQuality(LanbetraSettings.PerformanceMode, changedTiles, totalTiles, pendingBytes);
        }

        /// <summary>
        /// Calcula o intervalo em milissegundos entre frames de captura no Optimizer.
        /// </summary>
        public static int GetAdaptiveFrameInterval(int changedTiles, int totalTiles, long pendingBytes)
        {
            return Optimizer.ComputeAdaptiveIntervalMs(LanbetraSettings.PerformanceMode, changedTiles, totalTiles, pendingBytes);
        }

        /// <summary>
        /// Determina se o host deve enviar um frame inteiro de sincronização preventiva.
        /// </summary>
        public static bool ShouldForceFullRefresh(int changedTiles, int totalTiles)
        {
            return Optimizer.ShouldSendFullRefresh(changedTiles, totalTiles);
        }

        /// <summary>
        /// Retorna o nome amigável do modo de qualidade atual.
        /// </summary>
        public static string GetCurrentModeName()
        {
            return DeltaFrameOptimizer.GetModeName(LanbetraSettings.PerformanceMode);
        }

        /// <summary>
        /// Aplica modo de performance gravando-o nas configurações.
        /// </summary>
        public static void ApplyPerformanceMode(int mode)
        {
            // Only stores the mode. Callers that read PerformanceMode pick it up on their next
            // call.
            LanbetraSettings.PerformanceMode = mode;
        }

        /// <summary>
        /// Registra estatísticas de processamento de quadros no host.
        /// </summary>
        public static void RecordFrame(int changedTiles, int totalTiles, int payloadBytes)
        {
            Optimizer.RecordFrame(changedTiles, totalTiles, payloadBytes);
        }

        public static float GetBandwidthSavingsPercent(int changedTiles, int totalTiles)
        {
            return DeltaFrameOptimizer.CalculateBandwidthSavings(changedTiles, totalTiles);
        }

        /// <summary>
        /// These counters read through to the shared Optimizer instance.
        /// </summary>
        public static long TotalFramesProcessed { get { return Optimizer.TotalFramesProcessed; } }
        public static long TotalDeltaFramesSent { get { return Optimizer.TotalDeltaFramesSent; } }
        public static long TotalFullFramesSent { get { return Optimizer.TotalFullFramesSent; } }
        public static long TotalBytesTransmitted { get { return Optimizer.TotalBytesTransmitted; } }

        /// <summary>
        /// Reinicializa as estatísticas do Optimizer.
        /// </summary>
        public static void ResetOptimizer()
        {
            Optimizer.Reset();
        }

        private const int DI_NORMAL = 0x0003;

        [StructLayout(LayoutKind.Sequential)]
        private struct CURSORINFO
        {
            public int cbSize;
            public int flags;
            public IntPtr hCursor;
            public Point ptScreenPos;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ICONINFO
        {
            public bool fIcon;
            public int xHotspot;
            public int yHotspot;
            public IntPtr hbmMask;
            public IntPtr hbmColor;
        }

        [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CURSORINFO info);
        [DllImport("user32.dll")] private static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO info);
        [DllImport("user32.dll")] private static extern bool DrawIconEx(IntPtr hDc, int x, int y, IntPtr hIcon, int width, int height, int step, IntPtr brush, int flags);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr hObject);
    }
}
