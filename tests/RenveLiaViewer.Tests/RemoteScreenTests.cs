/*
 * Drives the viewer end to end. Each test opens TechnicianViewerForm, connects to the StandIn
 * computer and waits for a RemoteDesktopForm showing a 1024 × 600 picture. The tests then check
 * status text, mouse and keyboard input, the monitor and quality switches, full screen, ending a
 * session and reconnecting. Form members are read through Ui.Field and changed inside Ui.Run, and
 * the remote picture is compared by checksums over regions taken before and after an action. Some
 * tests also type commands at the StandIn console and wait for the lines it prints.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MeshAssistant.Tests
{
    /// <summary>RemoteDesktopForm, opened by the viewer, against the stand-in relay and computer.</summary>
    [Collection("stand-in")]
    public class RemoteScreenTests : IDisposable
    {
        private const int WM_KEYDOWN = 0x0100, WM_KEYUP = 0x0101;
        private readonly StandIn standIn;

        /// <summary>
        /// Reset clears StandIn state left by an earlier test, and the remote cursor setting is
        /// switched on for the cursor check in the first test.
        /// </summary>
        public RemoteScreenTests(StandIn standIn)
        {
            this.standIn = standIn;
            standIn.Reset();
            LanbetraSettings.ShowRemoteCursor = true;
        }

        public void Dispose()
        {
            // Closes the viewer windows even when a test fails, so the next OpenSession does not
            // start with an old window still open.
            StandIn.CloseViewers();
        }

        private RemoteDesktopForm OpenSession()
        {
            // Forms are built and changed inside Ui.Run rather than directly on the test thread.
            var viewer = Ui.Run(() => { var f = new TechnicianViewerForm(new string[0]); f.Show(); return f; });
            Ui.Run(() =>
            {
                Ui.Field<TextBox>(viewer, "txtTargetId").Text = StandIn.ComputerId;
                Ui.Field<TextBox>(viewer, "txtPassword").Text = "s3nha";
                Ui.Field<Button>(viewer, "btnConnect").PerformClick();
            });
            // Waits for the remote window by its title, then until the frame is 1024 × 600 and
            // pixel (500, 400) is not near black.
            RemoteDesktopForm form = ViewerPanelTests.WaitForRemoteScreen("Computador " + StandIn.ComputerId);
            Assert.True(Ui.WaitUntil(() => RemoteSize(form) == new Size(1024, 600) && Sample(form, new Rectangle(500, 400, 1, 1)) != 0));
            return form;
        }

        private static string Status(RemoteDesktopForm form)
        {
            return Ui.Run(() => Ui.Field<Label>(form, "lblStatus").Text + " | " + Ui.Field<Label>(form, "lblStats").Text);
        }

        private static Size RemoteSize(RemoteDesktopForm form)
        {
            // Takes the form's own frameLock, so the Bitmap is not replaced while its size is
            // read.
            lock (Ui.Field<object>(form, "frameLock"))
            {
                Bitmap frame = Ui.Field<Bitmap>(form, "frame");
                return frame == null ? Size.Empty : frame.Size;
            }
        }

        /// <summary>A checksum of the remote picture inside area (remote pixels).</summary>
        private static long Sample(RemoteDesktopForm form, Rectangle area)
        {
            lock (Ui.Field<object>(form, "frameLock"))
            {
                Bitmap frame = Ui.Field<Bitmap>(form, "frame");
                long sum = 0;
                // Reads every second pixel in each direction. Masking with 0xF0F0F0 drops alpha
                // and the low four bits of each channel, so small encoding noise leaves the sum
                // unchanged. For a 1 × 1 area the sum is just the masked pixel, so 0 means near
                // black.
                for (int y = area.Top; y < area.Bottom; y += 2)
                    for (int x = area.Left; x < area.Right; x += 2)
                        sum = sum * 31 + (frame.GetPixel(x, y).ToArgb() & 0xF0F0F0);
                return sum;
            }
        }

        /// <summary>Where a remote pixel is shown on the canvas.</summary>
        private static MouseEventArgs At(RemoteDesktopForm form, Point remote, MouseButtons button = MouseButtons.None, int delta = 0)
        {
            // GetImageBounds gives where the 1024 × 600 picture is drawn on the canvas.
            Rectangle dest = Ui.Run(() => (Rectangle)Ui.Call(form, "GetImageBounds", new Size(1024, 600)));
            // For example, if the picture is drawn at (10, 20) with size 512 × 300, remote point
            // (300, 200) maps to (10 + 150, 20 + 100) = (160, 120).
            return new MouseEventArgs(button, 1, dest.X + (int)Math.Round(remote.X * dest.Width / 1024.0), dest.Y + (int)Math.Round(remote.Y * dest.Height / 600.0), delta);
        }

        private static bool Key(RemoteDesktopForm form, int msg, int virtualKey)
        {
            return Ui.Run(() =>
            {
                // Passes the key through the form's message filter; by IMessageFilter's rule, true
                // means the form consumed the key.
                Message m = Message.Create(form.Handle, msg, (IntPtr)virtualKey, IntPtr.Zero);
                return form.PreFilterMessage(ref m);
            });
        }

        [Fact]
        public void TheRemoteScreenShowsWithStatsConsoleMessagesAndTheRemoteCursor()
        {
            RemoteDesktopForm form = OpenSession();
            Control canvas = Ui.Field<Control>(form, "canvas");
            // Waits for the status text and for stats that contain " qps · "; if an assert fails,
            // its message prints both labels.
            Assert.True(Ui.WaitUntil(() => Ui.Field<Label>(form, "lblStatus").Text == "O cliente foi avisado: atendimento remoto em andamento."), Status(form));
            Assert.True(Ui.WaitUntil(() => Ui.Field<Label>(form, "lblStats").Text.Contains(" qps · ")), Status(form));
            // A checksum that keeps changing over the region at (40, 60) shows that new frames
            // keep arriving.
            long clock = Sample(form, new Rectangle(40, 60, 240, 60));
            Assert.True(Ui.WaitUntil(() => Sample(form, new Rectangle(40, 60, 240, 60)) != clock), "the remote clock does not tick");

            Ui.Raise(canvas, "OnMouseMove", At(form, new Point(300, 200)));
            // The reported remote cursor must land within 2 pixels of (300, 200), which allows for
            // rounding in At, and the canvas must take the I-beam cursor.
            Assert.True(Ui.WaitUntil(() => Math.Abs(Ui.Field<Point>(form, "remoteCursor").X - 300) <= 2 && Math.Abs(Ui.Field<Point>(form, "remoteCursor").Y - 200) <= 2), Status(form));
            Assert.True(Ui.WaitUntil(() => canvas.Cursor == Cursors.IBeam), Status(form));
        }

        [Fact]
        public void ClicksWheelAndKeysReachTheRemoteComputer()
        {
            RemoteDesktopForm form = OpenSession();
            Control canvas = Ui.Field<Control>(form, "canvas");
            var mark = new Rectangle(600, 420, 30, 30);
            long before = Sample(form, mark);
            // (615, 435) is the center of the 30 × 30 mark area, so the click lands inside the
            // region that is compared afterwards.
            Ui.Raise(canvas, "OnMouseDown", At(form, new Point(615, 435), MouseButtons.Left));
            Ui.Raise(canvas, "OnMouseUp", At(form, new Point(615, 435), MouseButtons.Left));
            Assert.True(Ui.WaitUntil(() => Sample(form, mark) != before), "the click left no mark");

            var wheel = new Rectangle(40, 270, 260, 24);
            before = Sample(form, wheel);
            // -120 is one wheel notch toward the user, and its effect is looked for in a separate
            // region at (40, 270).
            Ui.Raise(canvas, "OnMouseWheel", At(form, new Point(615, 435), MouseButtons.None, -120));
            Assert.True(Ui.WaitUntil(() => Sample(form, wheel) != before), "the wheel did nothing");

            var text = new Rectangle(180, 150, 300, 24);
            before = Sample(form, text);
            // The keys are sent only after the form is confirmed as the active form, and each
            // keydown must be consumed.
            Ui.Run(() => form.Activate());
            Assert.True(Ui.WaitUntil(() => Form.ActiveForm == form));
            // These are the virtual-key codes for O, L and A; only the keydown result is asserted.
            foreach (int vk in new[] { 0x4F, 0x4C, 0x41 })
            {
                Assert.True(Key(form, WM_KEYDOWN, vk));
                Key(form, WM_KEYUP, vk);
            }
            Assert.True(Ui.WaitUntil(() => Sample(form, text) != before), "the keys typed nothing");
        }

        [Fact]
        public void MonitorQualityAndFullScreenSwitch()
        {
            RemoteDesktopForm form = OpenSession();
            Button monitor = Ui.Field<Button>(form, "btnMonitor"), quality = Ui.Field<Button>(form, "btnQuality"), full = Ui.Field<Button>(form, "btnFullScreen");
            // The button must be visible and name monitor 1 before it is clicked; the click must
            // change the frame to 800 × 480 and the label to monitor 2.
            Assert.True(Ui.WaitUntil(() => monitor.Visible && monitor.Text == "Monitor 1 ▸"), "monitor " + Status(form));
            Ui.Click(monitor);
            Assert.True(Ui.WaitUntil(() => RemoteSize(form) == new Size(800, 480)), "size " + Status(form));
            Assert.Equal("Monitor 2 ▸", Ui.Run(() => monitor.Text));

            Ui.Click(quality);
            Assert.Equal("Imagem: Qualidade", Ui.Run(() => quality.Text));
            // The quality choice must reach the StandIn computer, which prints the new profile.
            standIn.WaitForLine("Perfil de imagem: Qualidade");

            Ui.Click(full);
            Assert.Equal(FormBorderStyle.None, Ui.Run(() => form.FormBorderStyle));
            // Mono can't keep a borderless window maximized, so the window state isn't checked here.
            Assert.Equal("Sair da tela cheia (F11)", Ui.Run(() => full.Text));
            Ui.Run(() => form.Activate());
            Assert.True(Ui.WaitUntil(() => Form.ActiveForm == form), "active");
            // 0x7A is the virtual-key code for F11, which must leave full screen and restore the
            // sizable border.
            Assert.True(Key(form, WM_KEYDOWN, 0x7A));
            Assert.Equal(FormBorderStyle.Sizable, Ui.Run(() => form.FormBorderStyle));
            Assert.Equal("Tela cheia (F11)", Ui.Run(() => full.Text));
        }

        [Fact]
        public void EndingTellsTheBrokerAndARefusedTicketIsShown()
        {
            RemoteDesktopForm form = OpenSession();
            Ui.Click(Ui.Field<Button>(form, "btnEnd"));
            // Clicking end disposes the window at once, and the StandIn console then reports that
            // the session ended.
            Assert.True(form.IsDisposed);
            standIn.WaitForLine("encerrada.");

            // Opens a window directly for session x on relay port 3101, with a ticket the broker
            // never issued, since the broker's tickets are hex strings. The 40-second wait leaves
            // room for the viewer to give up.
            RemoteDesktopForm refused = Ui.Run(() => { var f = new RemoteDesktopForm(new Uri("ws://127.0.0.1:3101/relay/x"), "bilhete-falso", "Computador 000", null, null); f.Show(); return f; });
            Assert.True(Ui.WaitUntil(() => Ui.Field<Label>(refused, "lblStatus").Text == "Não foi possível abrir a tela remota. Não foi possível conectar ao servidor de relay.", 40000), Status(refused));
        }

        [Fact]
        public void ADroppedLinkReconnectsAndTheCustomersEndIsShown()
        {
            RemoteDesktopForm form = OpenSession();
            // The console line marks the relay link. "d" makes the StandIn computer drop it, and a
            // second connected line shows that the viewer came back without help.
            standIn.WaitForLine("Técnico conectado ao relay");
            standIn.Type("d");
            standIn.WaitForLine("Link do relay derrubado");
            standIn.WaitForLine("Técnico conectado ao relay");
            Assert.True(Ui.WaitUntil(() => Ui.Field<bool>(form, "connected")), Status(form));
            long clock = Sample(form, new Rectangle(40, 60, 240, 60));
            Assert.True(Ui.WaitUntil(() => Sample(form, new Rectangle(40, 60, 240, 60)) != clock), "no frames after reconnecting " + Status(form));

            // "e" marks the linked session ENDED from the customer's side, through the panel's
            // SetState.
            standIn.Type("e");
            // The relay now answers 410. Mono's ClientWebSocket does not say which status refused the
            // handshake, so the viewer sees it as a lost link and gives up after its ten attempts.
            Assert.True(Ui.WaitUntil(() => Ui.Field<Label>(form, "lblStatus").Text == "Conexão perdida. Não foi possível conectar ao servidor de relay.", 40000), Status(form));
            // The connected flag must stay false once the viewer has given up.
            Assert.False(Ui.Field<bool>(form, "connected"));
        }
    }
}
