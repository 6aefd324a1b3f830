using System.Threading;

namespace MeshAssistant
{
    /// <summary>
    /// Qualidade e intervalo adaptativos por modo de vídeo, com as mesmas regras do FrameQos, e
    /// estatísticas dos quadros enviados pelo host.
    /// </summary>
    public sealed class DeltaFrameOptimizer
    {
        public static DeltaFrameOptimizer Default { get; } = new DeltaFrameOptimizer();

        private long totalFramesProcessed;
        private long totalDeltaFramesSent;
        private long totalFullFramesSent;
        private long totalBytesTransmitted;

        public long TotalFramesProcessed { get { return Interlocked.Read(ref totalFramesProcessed); } }
        public long TotalDeltaFramesSent { get { return Interlocked.Read(ref totalDeltaFramesSent); } }
        public long TotalFullFramesSent { get { return Interlocked.Read(ref totalFullFramesSent); } }
        public long TotalBytesTransmitted { get { return Interlocked.Read(ref totalBytesTransmitted); } }

        /// <summary>Pending bytes above FrameQos's backstop count as congestion, which gives the
        /// high-motion quality of the mode.</summary>
        public int ComputeAdaptiveQuality(int mode, int changedTiles, int totalTiles, long pendingBytes)
        {
            var qos = new FrameQos { ProfileOverride = mode };
            double motion = qos.ShouldHold(pendingBytes) ? 1.0 : totalTiles > 0 ? (double)changedTiles / totalTiles : 0.0;
            int quality, refineQuality;
            qos.GetQuality(motion, out quality, out refineQuality);
            return quality;
        }

        /// <summary>The mode's frame spacing, doubled under congestion as FrameQos does.</summary>
        public int ComputeAdaptiveIntervalMs(int mode, int changedTiles, int totalTiles, long pendingBytes)
        {
            var qos = new FrameQos { ProfileOverride = mode };
            int interval = qos.TargetIntervalMs(changedTiles > 0);
            return qos.ShouldHold(pendingBytes) ? interval * 2 : interval;
        }

        public bool ShouldSendFullRefresh(int changedTiles, int totalTiles)
        {
            return totalTiles > 0 && changedTiles * 2 > totalTiles;
        }

        public static string GetModeName(int mode)
        {
            return KvmProtocol.ProfileName(mode);
        }

        public void RecordFrame(int changedTiles, int totalTiles, int payloadBytes)
        {
            Interlocked.Increment(ref totalFramesProcessed);
            if (totalTiles > 0 && changedTiles >= totalTiles) Interlocked.Increment(ref totalFullFramesSent);
            else if (changedTiles > 0) Interlocked.Increment(ref totalDeltaFramesSent);
            Interlocked.Add(ref totalBytesTransmitted, payloadBytes);
        }

        public static float CalculateBandwidthSavings(int changedTiles, int totalTiles)
        {
            if (totalTiles <= 0) return 0f;
            return 100f * (totalTiles - changedTiles) / totalTiles;
        }

        public void Reset()
        {
            Interlocked.Exchange(ref totalFramesProcessed, 0);
            Interlocked.Exchange(ref totalDeltaFramesSent, 0);
            Interlocked.Exchange(ref totalFullFramesSent, 0);
            Interlocked.Exchange(ref totalBytesTransmitted, 0);
        }
    }
}
