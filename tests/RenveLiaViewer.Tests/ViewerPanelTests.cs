using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MeshAssistant.Tests
{
    /// <summary>TechnicianViewerForm against the stand-in support panel.</summary>
    [Collection("stand-in")]
    public class ViewerPanelTests : IDisposable
    {
        /// <summary>
        /// Fixture shared by all tests in the collection; its process keeps running between tests.
        /// </summary>
        private readonly StandIn standIn;
        private readonly TechnicianViewerForm form;

        /// <summary>
        /// xUnit passes the collection's StandIn instance in, and the constructor runs before each
        /// fact.
        /// </summary>
        public ViewerPanelTests(StandIn standIn)
        {
            this.standIn = standIn;
            standIn.Reset();
            // An empty argument array opens the viewer with no command-line arguments.
            form = Ui.Run(() => { var f = new TechnicianViewerForm(new string[0]); f.Show(); return f; });
        }

        public void Dispose()
        {
            StandIn.CloseViewers();
        }

        /// <summary>
        /// The field is read on every access, and callers use it both inside and outside Ui.Run.
        /// </summary>
        private Button ConnectButton { get { return Ui.Field<Button>(form, "btnConnect"); } }

        private void Connect(string id, string password)
        {
            Ui.Run(() =>
            {
                Ui.Field<TextBox>(form, "txtTargetId").Text = id;
                Ui.Field<TextBox>(form, "txtPassword").Text = password;
            });
            // The click may open a message box or wait for the customer, so Post is used where
            // Ui.Run would block until that window closes.
            Ui.Post(() => ConnectButton.PerformClick());
        }

        internal static RemoteDesktopForm WaitForRemoteScreen(string title)
        {
            // Matches only a remote screen whose title is the fixed prefix followed by the given
            // text, so a window left by another session does not satisfy the wait.
            return (RemoteDesktopForm)Ui.WaitForForm(f => f is RemoteDesktopForm && f.Text == "RenveLia — " + title);
        }

        [Fact]
        public void TheViewerOpensWithTheWholeConnectButtonInsideItsCard()
        {
            Ui.Run(() =>
            {
                Control card = ConnectButton.Parent;
                Control recent = Ui.Field<Panel>(form, "pnlRecentList").Parent;
                Assert.True(ConnectButton.Visible);
                // Checks that the whole button lies within the card's client area, not just that
                // it is visible.
                Assert.True(card.ClientRectangle.Contains(ConnectButton.Bounds), "Conectar is cut by its card");
                Assert.False(card.Bounds.IntersectsWith(recent.Bounds), "the cards overlap");
                Assert.Equal("Conectar ao Computador", ConnectButton.Text);
            });
        }

        [Fact]
        public void TheRightUnattendedPasswordIsApprovedAtOnce()
        {
            // The spaced ID "123 456 789" must reach StandIn.ComputerId "123456789"; the remote
            // title below uses the unspaced form.
            Connect("123 456 789", "s3nha");
            WaitForRemoteScreen("Computador 123456789");
            // The recent entry keeps the spaced form in its computer name, while the window title
            // does not.
            Assert.Equal("Computador 123 456 789", RecentConnectionsManager.GetRecentConnections().Single().ComputerName);
        }

        [Fact]
        public void OtherwiseTheButtonCountsDownUntilTheCustomerRefusesOrAccepts()
        {
            // A wrong password sends the request on to the customer, and the button counts down
            // while it waits.
            Connect("123456789", "errada");
            Assert.True(Ui.WaitUntil(() => ConnectButton.Text.StartsWith("⏳ Aguardando autorização... (")));
            standIn.WaitForLine("Pedido de acesso");
            // "n" at StandIn's console refuses the request; the viewer reports this in a message
            // box and restores the button text.
            standIn.Type("n");
            Assert.Equal("O cliente recusou ou cancelou o pedido de conexão.", Ui.AnswerMessage());
            Assert.Equal("Conectar ao Computador", Ui.Run(() => ConnectButton.Text));

            // An empty password also goes to the customer, and "s" accepts the request.
            Connect("123456789", "");
            standIn.WaitForLine("Pedido de acesso");
            standIn.Type("s");
            WaitForRemoteScreen("Computador 123456789");
        }

        [Fact]
        public void AShortIdWarnsAndAnUnknownComputerShowsThePanelsMessage()
        {
            // "12 34" has only four digits; the viewer warns about it and adds no recent entry.
            Connect("12 34", "");
            Assert.Equal("Por favor, digite um código ou ID válido do computador remoto.", Ui.AnswerMessage());
            Assert.Empty(RecentConnectionsManager.GetRecentConnections());
            // Dashes are dropped, giving 987654321, which StandIn does not know; the panel's
            // message is shown and the entry is still added to the recent list.
            Connect("987-654-321", "");
            Assert.Equal("Computador 987654321 não encontrado ou offline.", Ui.AnswerMessage());
            Assert.Equal("987654321", RecentConnectionsManager.GetRecentConnections().Single().TargetId);
        }

        [Fact]
        public void RecentConnectionsAreListedFilledRenamedCopiedRemovedAndCleared()
        {
            // Two unknown IDs are used only to create two recent entries; each one's message box
            // is closed.
            Connect("987654321", "");
            Ui.AnswerMessage();
            Connect("555666777", "");
            Ui.AnswerMessage();
            Panel list = Ui.Field<Panel>(form, "pnlRecentList");
            // A row is found by the text of its first child, which shows the computer name.
            Func<string, Panel> row = name => Ui.Run(() => list.Controls.OfType<Panel>().FirstOrDefault(r => r.Controls[0].Text == name));
            Assert.Equal(2, Ui.Run(() => list.Controls.OfType<Panel>().Count()));

            Ui.Run(() => Ui.Field<TextBox>(form, "txtTargetId").Text = "");
            // Clicking a row fills the ID box with the spaced form of its ID.
            Ui.Raise(row("Computador 987 654 321"), "OnClick", EventArgs.Empty);
            Assert.Equal("987 654 321", Ui.Run(() => Ui.Field<TextBox>(form, "txtTargetId").Text));

            // The rename button opens a modal prompt, so the click is posted and the prompt is
            // awaited.
            Ui.Post(() => Ui.Find<Button>(row("Computador 987 654 321"), b => b.Text == "✎").PerformClick());
            Form prompt = Ui.WaitForForm(f => f.Text == "Renomear Computador");
            Ui.Run(() =>
            {
                Ui.Find<TextBox>(prompt, t => true).Text = "Servidor da loja";
                Ui.Find<Button>(prompt, b => b.Text == "Salvar").PerformClick();
            });
            Assert.True(Ui.WaitUntil(() => row("Servidor da loja") != null));

            // The second context-menu item copies the unspaced ID to the clipboard.
            Ui.Run(() => row("Servidor da loja").ContextMenuStrip.Items[1].PerformClick());
            Assert.Equal("987654321", Ui.Run(() => Clipboard.GetText()));

            // Connecting from the renamed row still uses its stored ID, 987654321.
            Ui.Post(() => Ui.Find<Button>(row("Servidor da loja"), b => b.Text == "⚡ Conectar").PerformClick());
            Assert.Equal("Computador 987654321 não encontrado ou offline.", Ui.AnswerMessage());

            // Removal needs no confirmation, so Ui.Run can click directly, and only the other
            // entry remains.
            Ui.Run(() => Ui.Find<Button>(row("Computador 555 666 777"), b => b.Text == "✕").PerformClick());
            Assert.Null(row("Computador 555 666 777"));
            Assert.Equal("987654321", RecentConnectionsManager.GetRecentConnections().Single().TargetId);

            // Clearing asks for confirmation; answering Yes empties the list and leaves one label
            // saying there are no recent connections.
            Ui.Post(() => Ui.Find<Button>(form, b => b.Text == "Limpar tudo").PerformClick());
            Ui.AnswerMessage(DialogResult.Yes);
            Assert.True(Ui.WaitUntil(() => RecentConnectionsManager.GetRecentConnections().Count == 0));
            Assert.StartsWith("Nenhuma conexão recente", Ui.Run(() => list.Controls[0].Text));
        }

        [Fact]
        public void CustomersListTheirComputersRegisterOneAndConnect()
        {
            ComboBox clients = Ui.Field<ComboBox>(form, "cboClients");
            // The customer list fills asynchronously from the panel, so the test waits for all 4
            // items.
            Assert.True(Ui.WaitUntil(() => clients.Items.Count == 4));
            Assert.Equal("[PJ] Padaria Pão Quente (Pão Quente Ltda)", Ui.Run(() => clients.Items[2]));
            Ui.Run(() => clients.SelectedIndex = 2);
            Panel computers = Ui.Field<Panel>(form, "pnlClientComputers");
            // A computer row is a panel with exactly 3 children, the first showing its label.
            Func<string, Panel> row = label => Ui.Run(() => Ui.Find<Panel>(computers, r => r.Controls.Count == 3 && r.Controls[0].Text == label));
            Assert.True(Ui.WaitUntil(() => row("Escritório") != null));
            // Choosing a customer hides the card that holds the connect button.
            Assert.False(Ui.Run(() => ConnectButton.Parent.Visible));

            // A random six-character suffix gives each run a label that no earlier registration
            // can match.
            string label = "Balcão " + Guid.NewGuid().ToString("N").Substring(0, 6);
            Ui.Post(() => Ui.Find<Button>(computers, b => b.Text == "+ Cadastrar Equipamento").PerformClick());
            Form prompt = Ui.WaitForForm(f => f.Text == "Cadastrar Novo Equipamento");
            // Saving with an empty name brings up a message box asking for the equipment name.
            Ui.Post(() => Ui.Find<Button>(prompt, b => b.Text == "Salvar").PerformClick());
            Assert.Equal("Informe o nome do equipamento.", Ui.AnswerMessage());
            Ui.Run(() =>
            {
                // The first text box takes the label and the second takes "PC-BALCAO".
                var boxes = prompt.Controls.OfType<TextBox>().ToList();
                boxes[0].Text = label;
                boxes[1].Text = "PC-BALCAO";
                Ui.Find<Button>(prompt, b => b.Text == "Salvar").PerformClick();
            });
            Assert.True(Ui.WaitUntil(() => row(label) != null));

            // A row's connect button uses the password typed in the main password box.
            Ui.Run(() => Ui.Field<TextBox>(form, "txtPassword").Text = "s3nha");
            Ui.Run(() => Ui.Find<Button>(row("Caixa 01"), b => b.Text == "⚡ Conectar").PerformClick());
            WaitForRemoteScreen("Computador PCCAIXA01");
        }
    }
}
