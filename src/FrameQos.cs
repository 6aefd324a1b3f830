using System;
using System.Diagnostics;

namespace MeshAssistant
{
    /// <summary>
    /// Congestion control for dirty-rectangle screen streaming.
    /// <para>
    /// The model is a window of frames in flight plus a delay estimator: each sent frame gets a
    /// sequence number, and acknowledgements from the technician measure the round trip. Growth
    /// of the smoothed delay above the lowest observed delay is treated as backlog and lowers the
    /// frame rate and JPEG quality.
    /// </para>
    /// <para>
    /// The number of bytes still queued for sending is an additional backstop that applies even
    /// when acknowledgements are not in use.
    /// </para>
    /// </summary>
    public sealed class FrameQos
    {
        private const int MaxInFlight = 2;
        private const int StallResetMs = 2000;
        private const long MaxPendingBytes = 256 * 1024;
        private const int ProfileLight = 0;
        private const int ProfileRich = 2;

        private readonly object sync = new object();
        /// <summary>
        /// Send timestamps by sequence modulo 64. Sequences 64 apart share a slot.
        /// </summary>
        private readonly long[] sentAt = new long[64];
        private uint sentSequence;
        private uint ackedSequence;
        private double smoothedDelayMs = -1;
        private double baselineDelayMs = -1;
        private long lastAckTicks;
        private int idleFrames;
        private long lastActivityTicks;

        /// <summary>When false, in-flight tracking is ignored and only the pending-bytes backstop
        /// holds frames back.</summary>
        public bool AckEnabled { get; set; }
        /// <summary>-1 follows the global setting.</summary>
        public int ProfileOverride { get; set; } = -1;
        public int Profile
        {
            get { return ProfileOverride < 0 ? LanbetraSettings.PerformanceMode : ProfileOverride; }
        }
        /// <summary>Smoothed ack delay in ms, -1 until the first acknowledgement.</summary>
        public int DelayMs
        {
            get { lock (sync) { return smoothedDelayMs < 0 ? -1 : (int)smoothedDelayMs; } }
        }
        public int InFlight
        {
            get { lock (sync) { return (int)(sentSequence - ackedSequence); } }
        }

        public void Reset()
        {
            lock (sync)
            {
                sentSequence = 0;
                ackedSequence = 0;
                smoothedDelayMs = -1;
                baselineDelayMs = -1;
                idleFrames = 0;
                lastAckTicks = Stopwatch.GetTimestamp();
            }
        }

        public uint NextSequence()
        {
            lock (sync)
            {
                sentSequence++;
                sentAt[(int)(sentSequence % 64)] = Stopwatch.GetTimestamp();
                // When nothing was outstanding, the stall clock starts at this send, so the stall
                // is measured from the oldest unacknowledged frame.
                if (sentSequence - ackedSequence == 1) lastAckTicks = sentAt[(int)(sentSequence % 64)];
                return sentSequence;
            }
        }

        public void OnAck(uint sequence)
        {
            lock (sync)
            {
                // Late or duplicate acks are ignored. An ack for n also counts every earlier frame
                // as acknowledged.
                if (sequence > sentSequence || sequence <= ackedSequence) return;
                long now = Stopwatch.GetTimestamp();
                double delayMs = (now - sentAt[(int)(sequence % 64)]) * 1000.0 / Stopwatch.Frequency;
                // Exponential average with weight 0.25. For example, smoothed 100 and sample 200
                // give 125.
                smoothedDelayMs = smoothedDelayMs < 0 ? delayMs : smoothedDelayMs * 0.75 + delayMs * 0.25;
                // The minimum is the uncongested round trip; growth above it is the observed
                // backlog, so pressure reflects queueing instead of link geography.
                baselineDelayMs = baselineDelayMs < 0 || delayMs < baselineDelayMs ? delayMs : baselineDelayMs;
                ackedSequence = sequence;
                lastAckTicks = now;
            }
        }

        /// <summary>Real screen changes reset the idle spacing.</summary>
        public void NoteActivity()
        {
            lastActivityTicks = Stopwatch.GetTimestamp();
            idleFrames = 0;
        }

        public bool ShouldHold(long pendingBytes)
        {
            // Absolute backstop on the bytes still queued for sending.
            if (pendingBytes > MaxPendingBytes) return true;
            if (!AckEnabled) return false;
            lock (sync)
            {
                // Unsigned subtraction keeps the count right across wraparound.
                if (sentSequence - ackedSequence < MaxInFlight) return false;
                if ((Stopwatch.GetTimestamp() - lastAckTicks) * 1000.0 / Stopwatch.Frequency < StallResetMs) return true;
                // Stalled: no acknowledgement for too long.
                // Reset so frames are not held back indefinitely.
                ackedSequence = sentSequence;
                lastAckTicks = Stopwatch.GetTimestamp();
                return false;
            }
        }

        /// <summary>0 healthy, 1 rising, 2 congested, 3 collapsing (delay 450ms or more above base).</summary>
        public int Pressure
        {
            get
            {
                double extra;
                lock (sync)
                {
                    if (smoothedDelayMs < 0 || baselineDelayMs < 0) return 0;
                    extra = smoothedDelayMs - baselineDelayMs;
                }
                if (extra < 80) return 0;
                if (extra < 200) return 1;
                if (extra < 450) return 2;
                return 3;
            }
        }

        /// <summary>Minimum spacing between frames.</summary>
        public int TargetIntervalMs(bool frameChanged)
        {
            int baseInterval = Profile == ProfileRich ? 50 : 33;
            if (frameChanged) idleFrames = 0;
            else if (idleFrames < 100000) idleFrames++;

            // lastActivityTicks starts at 0, so before any activity this is large and the idle
            // decay needs only the frame count.
            double idleMs = (Stopwatch.GetTimestamp() - lastActivityTicks) * 1000.0 / Stopwatch.Frequency;
            int interval = baseInterval;
            // Decay to ~10fps after the screen has settled; it resets as soon as the screen
            // changes again.
            if (idleFrames > 30 && idleMs > 800) interval = 100;
            switch (Pressure)
            {
                // Integer math: 33 gives 49 and 50 gives 75. Max keeps a longer idle interval,
                // such as 100, in place.
                case 1: interval = Math.Max(interval, baseInterval * 3 / 2); break;
                case 2: interval = Math.Max(interval, baseInterval * 2); break;
                case 3: interval = Math.Max(interval, baseInterval * 3); break;
            }
            return interval;
        }

        /// <summary>Quality for this frame: higher while the screen rests still, lower while
        /// pixels are moving or the link is backing up.</summary>
        public void GetQuality(double motionRatio, out int quality, out int refineQuality)
        {
            int highMotion;
            int calm;
            switch (Profile)
            {
                case ProfileLight: highMotion = 25; calm = 45; refineQuality = 70; break;
                case ProfileRich: highMotion = 55; calm = 80; refineQuality = 92; break;
                default: highMotion = 35; calm = 62; refineQuality = 85; break;
            }

            quality = calm;
            if (motionRatio >= 0.40) quality = highMotion;
            else if (motionRatio >= 0.15) quality = (calm + highMotion) / 2;

            int pressure = Pressure;
            if (pressure >= 2) quality = highMotion;
            else if (pressure == 1) quality = Math.Max(highMotion, quality - 12);
        }
    }
}
