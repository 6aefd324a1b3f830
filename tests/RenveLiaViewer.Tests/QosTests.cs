/*
 * Exercises FrameQos, which decides whether to hold back a frame from the bytes already queued and
 * the frames sent but not yet acknowledged, and which derives quality and frame spacing from how
 * late acks arrive. Also checks RemoteMediaManager's static performance modes, its adaptive
 * quality and interval, and its frame counters. Some tests sleep in real time because their
 * results depend on elapsed time, so they take seconds to run.
 */
using System.Threading;
using Xunit;

namespace MeshAssistant.Tests
{
    public class QosTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this resets the registry and
        /// RemoteMediaManager's static mode and counters before every test; without the reset,
        /// counts from one test would leak into the next.
        /// </summary>
        public QosTests()
        {
            Ui.ResetRegistry();
            RemoteMediaManager.ResetOptimizer();
        }

        [Fact]
        public void QueuedBytesAloneHoldFramesAndAcksLimitFramesInFlight()
        {
            var qos = new FrameQos();
            // The byte limit is 256 KiB, or 262144 bytes: one byte over it holds the frame, and
            // exactly the limit does not.
            Assert.True(qos.ShouldHold(256 * 1024 + 1));
            Assert.False(qos.ShouldHold(256 * 1024));
            qos.NextSequence();
            qos.NextSequence();
            // With acks off, two frames out and nothing queued are not held.
            Assert.False(qos.ShouldHold(0));
            qos.AckEnabled = true;
            // With acks on, the same two unacknowledged frames are enough to hold.
            Assert.True(qos.ShouldHold(0));
            // An ack for a sequence that was never handed out changes nothing.
            qos.OnAck(5);
            Assert.Equal(2, qos.InFlight);
            // The first ack of 1 clears one of the two frames and the repeat is ignored, so
            // InFlight drops only to 1, and one frame in flight no longer holds.
            qos.OnAck(1);
            qos.OnAck(1);
            Assert.Equal(1, qos.InFlight);
            Assert.False(qos.ShouldHold(0));
        }

        [Fact]
        public void AStalledLinkIsReleasedAfterTwoSeconds()
        {
            var qos = new FrameQos { AckEnabled = true };
            qos.NextSequence();
            qos.NextSequence();
            Assert.True(qos.ShouldHold(0));
            // 2100 ms leaves a margin over the two-second limit; after it the stalled frames are
            // dropped and InFlight is 0.
            Thread.Sleep(2100);
            Assert.False(qos.ShouldHold(0));
            Assert.Equal(0, qos.InFlight);
        }

        [Fact]
        public void GrowingAckDelayLowersQualityAndFrameRate()
        {
            var qos = new FrameQos();
            int quality, refine;
            // With no ack history, the starting quality is 62 and the spacing is 33 ms, about 30
            // frames a second.
            qos.GetQuality(0.0, out quality, out refine);
            Assert.Equal(62, quality);
            Assert.Equal(33, qos.TargetIntervalMs(true));
            // One prompt ack followed by one that arrives about a second late raises Pressure to
            // 2, which lowers quality to 35 and doubles the spacing to 66 ms.
            qos.OnAck(qos.NextSequence());
            uint slow = qos.NextSequence();
            Thread.Sleep(1000);
            qos.OnAck(slow);
            Assert.Equal(2, qos.Pressure);
            qos.GetQuality(0.0, out quality, out refine);
            Assert.Equal(35, quality);
            Assert.Equal(66, qos.TargetIntervalMs(true));
            // A backlog that lasts over many acks keeps the pressure up.
            for (int round = 0; round < 3; round++)
            {
                // Each round sends 55 frames and acks them all 300 ms later, so 165 late acks
                // arrive in a row, and the pressure must stay at 2 through all of them.
                uint first = qos.NextSequence();
                for (int i = 1; i < 55; i++) qos.NextSequence();
                Thread.Sleep(300);
                for (uint sequence = first; sequence < first + 55; sequence++) qos.OnAck(sequence);
            }
            Assert.Equal(2, qos.Pressure);
        }

        [Fact]
        public void TheVideoModeSetsQualityAndSpacingAndCongestionLowersThem()
        {
            // Mode 2 is named Qualidade. From its base of quality 80 and 50 ms, raising the first
            // argument from 1 to 20 takes quality to 67, and a third argument of 300000 takes
            // quality to 55 and the spacing to 100 ms.
            RemoteMediaManager.ApplyPerformanceMode(2);
            Assert.Equal("Qualidade", RemoteMediaManager.GetCurrentModeName());
            Assert.Equal(80, RemoteMediaManager.GetOptimalJpegQuality(1, 100, 0));
            Assert.Equal(67, RemoteMediaManager.GetOptimalJpegQuality(20, 100, 0));
            Assert.Equal(55, RemoteMediaManager.GetOptimalJpegQuality(1, 100, 300000));
            Assert.Equal(50, RemoteMediaManager.GetAdaptiveFrameInterval(1, 100, 0));
            Assert.Equal(100, RemoteMediaManager.GetAdaptiveFrameInterval(1, 100, 300000));
            // Mode 0 gives quality 25 and 45 and a spacing of 33 ms for the arguments shown, so
            // the mode decides the results along with the arguments.
            RemoteMediaManager.ApplyPerformanceMode(0);
            Assert.Equal(25, RemoteMediaManager.GetOptimalJpegQuality(50, 100, 0));
            Assert.Equal(33, RemoteMediaManager.GetAdaptiveFrameInterval(0, 0, 0));
            Assert.Equal(45, RemoteMediaManager.GetOptimalJpegQuality(0, 0, 0));
        }

        [Fact]
        public void FramesAreCountedAsFullOrDeltaWithTheirSavings()
        {
            // 12 of 12 counts as a full frame, 3 of 12 as a delta frame and 0 of 12 as neither.
            // All three still count as processed, and their bytes add up to 5000 + 800 + 10 =
            // 5810.
            RemoteMediaManager.RecordFrame(12, 12, 5000);
            RemoteMediaManager.RecordFrame(3, 12, 800);
            RemoteMediaManager.RecordFrame(0, 12, 10);
            Assert.Equal(3, RemoteMediaManager.TotalFramesProcessed);
            Assert.Equal(1, RemoteMediaManager.TotalFullFramesSent);
            Assert.Equal(1, RemoteMediaManager.TotalDeltaFramesSent);
            Assert.Equal(5810, RemoteMediaManager.TotalBytesTransmitted);
            // Savings is the unchanged share, (12 - 3) / 12 = 75 %; with 0 of 0 it returns 0
            // rather than dividing by zero.
            Assert.Equal(75f, RemoteMediaManager.GetBandwidthSavingsPercent(3, 12));
            Assert.Equal(0f, RemoteMediaManager.GetBandwidthSavingsPercent(0, 0));
            // 7 of 12 (about 58 %) forces a full refresh, and 6 of 12 (50 %) does not.
            Assert.True(RemoteMediaManager.ShouldForceFullRefresh(7, 12));
            Assert.False(RemoteMediaManager.ShouldForceFullRefresh(6, 12));
            // ResetOptimizer zeroes the counters; the constructor relies on this to isolate the
            // tests.
            RemoteMediaManager.ResetOptimizer();
            Assert.Equal(0, RemoteMediaManager.TotalFramesProcessed + RemoteMediaManager.TotalBytesTransmitted);
        }
    }
}
