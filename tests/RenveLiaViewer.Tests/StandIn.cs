using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;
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
            // The viewer gives its probe of port 3100 only 600 ms, and a probe missed it now and then
            // in the first seconds after the stand-in started (then the viewer falls back to the
            // public panel). The viewer's own probe runs here until it finds the panel, for 3 s at least.
            LanbetraSettings.LocalPanelEnabled = true;
            var watch = Stopwatch.StartNew();
            while (ResolvePanelUrl("https://suporte.remote-help.example/") != "http://localhost:3100/" && watch.ElapsedMilliseconds < 20000) { }
            while (watch.ElapsedMilliseconds < 3000) ResolvePanelUrl("https://suporte.remote-help.example/");
        }

        /// <summary>The address the viewer uses for a panel address (TechnicianViewerForm.ResolveSmartUrl).</summary>
        public static string ResolvePanelUrl(string url)
        {
            return (string)typeof(TechnicianViewerForm).GetMethod("ResolveSmartUrl", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { url });
        }

        /// <summary>A line typed at the stand-in's console, as the customer would.</summary>
        public void Type(string command)
        {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
        }

        /// <summary>A test's fresh start: the local panel on, the unattended password "s3nha", and only
        /// what the stand-in prints from now on.</summary>
        public void Reset()
        {
            string line;
            while (lines.TryTake(out line)) { }
            Ui.ResetRegistry();
            LanbetraSettings.LocalPanelEnabled = true;
            LanbetraSettings.UnattendedAccessEnabled = true;
            LanbetraSettings.SetUnattendedPassword("s3nha");
        }

        /// <summary>Closes the viewer windows a test left open; the open sessions end with them.</summary>
        public static void CloseViewers()
        {
            Ui.Run(() => { foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f is RemoteDesktopForm || f is TechnicianViewerForm).ToList()) f.Close(); });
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
            try { process.Kill(); process.WaitForExit(); } catch (Exception) { }
        }
    }

    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandIn> { }
}
