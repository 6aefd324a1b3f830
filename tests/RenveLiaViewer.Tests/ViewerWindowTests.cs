using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace MeshAssistant.Tests
{
    public class ViewerWindowTests
    {
        [Fact]
        public void TheViewerOpensWithTheWholeConnectButtonInsideItsCard()
        {
            Ui.Run(() =>
            {
                using (var form = new TechnicianViewerForm(new string[0]))
                {
                    form.Show();
                    Button connect = Ui.Field<Button>(form, "btnConnect");
                    Control card = connect.Parent;
                    Control recent = Ui.Field<Panel>(form, "pnlRecentList").Parent;
                    Assert.True(connect.Visible);
                    Assert.True(card.ClientRectangle.Contains(connect.Bounds), "Conectar is cut by its card");
                    Assert.False(card.Bounds.IntersectsWith(recent.Bounds), "the cards overlap");
                    Assert.Equal("Conectar ao Computador", connect.Text);
                }
            });
        }
    }
}
