using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MeshAssistant.Tests
{
    /// <summary>Runs the stand-in (stubs/) as its own process, as a tester would start it, with its console.</summary>
    public sealed class StandIn : IDisposable
    {
        public const string ComputerId = "123456789";
        private readonly Process process;
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public StandIn()
        {
            var start = new ProcessStartInfo("mono", "RenveLiaStandIn.exe --id " + ComputerId)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            process = Process.Start(start);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            WaitForLine("Painel de suporte");
        }

        /// <summary>A line typed at the stand-in's console, as the customer would.</summary>
        public void Type(string command)
        {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
        }

        public string WaitForLine(string part, int timeoutMs = 20000)
        {
            var watch = Stopwatch.StartNew();
            string line;
            while (lines.TryTake(out line, Math.Max(0, timeoutMs - (int)watch.ElapsedMilliseconds)))
                if (line.Contains(part)) return line;
            throw new TimeoutException("the stand-in did not print " + part);
        }

        public void Dispose()
        {
            try { process.Kill(); } catch (Exception) { }
        }
    }

    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandIn> { }
}
