/*
 * Checks that StandIn.ResolvePanelUrl sends panel addresses to port 3100 only while the local
 * panel is enabled and something listens there.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace MeshAssistant.Tests
{
    public class ViewerWindowTests
    {
        [Fact]
        public void PanelAddressesGoToPort3100OnlyWhileTheLocalPanelIsOnAndAnswers()
        {
            const string customers = "https://suporte.remote-help.example/api/customers";
            Ui.ResetRegistry();
            LanbetraSettings.LocalPanelEnabled = true;
            Assert.Equal(customers, StandIn.ResolvePanelUrl(customers));
            // A bare TcpListener is enough, because the probe only needs the connection to be
            // accepted.
            var listener = new TcpListener(IPAddress.Loopback, 3100);
            listener.Start();
            try
            {
                Assert.Equal("http://localhost:3100/api/customers", StandIn.ResolvePanelUrl(customers));
                LanbetraSettings.LocalPanelEnabled = false;
                // With the setting off, the public address is kept even though the port answers.
                Assert.Equal(customers, StandIn.ResolvePanelUrl(customers));
            }
            finally { listener.Stop(); }
        }
    }
}
