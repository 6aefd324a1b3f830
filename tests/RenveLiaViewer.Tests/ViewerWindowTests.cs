using System.Net;
using System.Net.Sockets;
using Xunit;

namespace MeshAssistant.Tests
{
    public class ViewerWindowTests
    {
        private static string Resolve(string url)
        {
            return (string)typeof(TechnicianViewerForm).GetMethod("ResolveSmartUrl", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, new object[] { url });
        }

        [Fact]
        public void PanelAddressesGoToPort3100OnlyWhileTheLocalPanelIsOnAndAnswers()
        {
            const string customers = "https://suporte.remote-help.example/api/customers";
            Ui.ResetRegistry();
            LanbetraSettings.LocalPanelEnabled = true;
            Assert.Equal(customers, Resolve(customers));
            var listener = new TcpListener(IPAddress.Loopback, 3100);
            listener.Start();
            try
            {
                Assert.Equal("http://localhost:3100/api/customers", Resolve(customers));
                LanbetraSettings.LocalPanelEnabled = false;
                Assert.Equal(customers, Resolve(customers));
            }
            finally { listener.Stop(); }
        }
    }
}
