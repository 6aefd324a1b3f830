/*
 * Displays a remote computer's desktop that arrives over a RelaySocket and sends local mouse and
 * keyboard input back to it. The constructor builds the toolbar and canvas, opens the socket and
 * starts a 16 ms UI timer. Socket callbacks decode screen-size, tile, cursor and display messages
 * into one shared Bitmap under frameLock, and each change grows a dirty rectangle. RepaintTick, on
 * the UI thread, turns that rectangle into one canvas invalidation and refreshes the stats line
 * once per second. Input is mapped through the same letterboxed bounds that painting uses, keys
 * are taken by an application-wide message filter, and lost connections are retried with a growing
 * delay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MeshAssistant
{
    /// <summary>
    /// Implements IMessageFilter so keyboard messages can be taken before any control of this
    /// window handles them, but only while this form is the active form.
    /// </summary>
    public class RemoteDesktopForm : Form, IMessageFilter
    {
        // ----------------------------------------------------------------- UI
        private static readonly Color Slate900 = Color.FromArgb(15, 23, 42);
        private static readonly Color Slate800 = Color.FromArgb(30, 41, 59);
        private static readonly Color Slate700 = Color.FromArgb(51, 65, 85);
        private static readonly Color Slate300 = Color.FromArgb(203, 213, 225);
        private RemoteCanvas canvas;
        private Label lblStatus;
        private Label lblStats;
        private Button btnMonitor;
        private Button btnQuality;
        private Button btnFullScreen;
        private Button btnEnd;

        // -------------------------------------------------------------- frame
        private readonly object frameLock = new object();
        /// <summary>
        /// Written by the receive thread (resize, tiles) and read by the UI thread (paint, input
        /// mapping); those paths take frameLock around every touch of it.
        /// </summary>
        private Bitmap frame;                 // decoded desktop image, 32bpp RGB
        /// <summary>
        /// Held in remote desktop pixels, not canvas pixels; RepaintTick scales it to the canvas
        /// and resets it to Empty.
        /// </summary>
        private Rectangle dirty = Rectangle.Empty;
        /// <summary>
        /// A negative X means no position has been received yet; CursorBox and DrawRemoteCursor
        /// both treat it as no cursor.
        /// </summary>
        private Point remoteCursor = new Point(-1, -1);
        /// <summary>
        /// Volatile because the receive thread sets it after the handshake and the UI thread checks
        /// it before sending any input.
        /// </summary>
        private volatile bool connected = false;
        /// <summary>
        /// Set once in OnFormClosed; after that, closed sockets are not retried and the key filter
        /// lets messages through.
        /// </summary>
        private bool closing = false;
        private string statusText = "Conectando ao servidor de relay…";

        // -------------------------------------------------------------- stats
        private int lastDelayMs = -1;
        /// <summary>
        /// statsClock time of the last cursor-position message; DrawRemoteCursor hides the ring
        /// 3000 ms after it.
        /// </summary>
        private long remoteCursorMovedAt = 0;
        /// <summary>
        /// Display ids from the last CmdDisplays message; the monitor button is shown only when
        /// there are two or more.
        /// </summary>
        private int[] displays = new int[0];
        private int selectedDisplay = KvmProtocol.AllDisplays;
        /// <summary>
        /// Cycles 1 → 2 → 0 → 1 in CycleQuality; during the handshake only a value other than 1 is
        /// sent.
        /// </summary>
        private int profile = 1;
        private readonly Stopwatch statsClock = Stopwatch.StartNew();
        /// <summary>
        /// This counter and bytesInWindow are increased with Interlocked on the receive thread and
        /// taken and zeroed by RepaintTick.
        /// </summary>
        private int framesInWindow = 0;
        private long bytesInWindow = 0;
        private long lastStatsAt = 0;
        /// <summary>
        /// Resolves to the Windows Forms timer, so Tick and RepaintTick run on the UI thread.
        /// </summary>
        private readonly Timer repaintTimer = new Timer();

        // ----------------------------------------------------------- transport
        private const int MaxReconnectAttempts = 10;
        private readonly Uri relayUri;
        private readonly string ticket;
        /// <summary>
        /// Replaced on each reconnect; the handlers in ConnectSocket compare against it to drop
        /// events from an older socket.
        /// </summary>
        private RelaySocket socket;
        private int reconnectAttempts = 0;
        private readonly string unattendedPassword;
        private readonly Action onSessionClosed;

        public RemoteDesktopForm(Uri relayUri, string ticket, string title, string unattendedPassword, Action onSessionClosed)
        {
            this.relayUri = relayUri;
            this.ticket = ticket;
            this.unattendedPassword = unattendedPassword;
            this.onSessionClosed = onSessionClosed;
            // The UI is built before connecting because socket callbacks use lblStatus, canvas and
            // btnMonitor.
            BuildUi(title);

            // Events that fire before the window handle exists are not lost: SetStatus still
            // stores the text, and the canvas draws it at the first paint.
            ConnectSocket();

            // Repaint scheduler: at most ~60 invalidations per second, only for the
            // regions that actually changed. Tile processing runs on the RelaySocket
            // receive thread; the UI thread only copies pixels.
            repaintTimer.Interval = 16;
            repaintTimer.Tick += (s, e) => RepaintTick();
            repaintTimer.Start();

            // Removed again in OnFormClosed; until then every keyboard message of the application
            // passes through PreFilterMessage.
            Application.AddMessageFilter(this);
        }

        private void ConnectSocket()
        {
            RelaySocket created = new RelaySocket();
            socket = created;
            // Each handler captures its own socket and checks it is still the current one, so late
            // events from a replaced socket are ignored. The waiting text appears only before the
            // first frame.
            created.OnOpen += () => { if (socket == created && frame == null) SetStatus("Aguardando o computador remoto entrar no túnel…"); };
            created.OnText += (d) => { if (socket == created) Socket_OnText(d); };
            created.OnBinary += (d, l) => { if (socket == created) Socket_OnBinary(d, l); };
            // Passes the socket that actually closed, so RejectedByServer is read from that socket
            // and not from a newer one.
            created.OnClosed += (r) => { if (socket == created) Socket_OnClosed(created, r); };
            created.Connect(relayUri, ticket);
        }

        private void BuildUi(string title)
        {
            Text = "RenveLia — " + title;
            // When icon extraction fails, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BackColor = Slate900;
            ForeColor = Color.White;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1180, 720);
            MinimumSize = new Size(760, 420);

            Panel bar = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Slate800 };
            lblStatus = new Label { Text = statusText, AutoEllipsis = true, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0), Font = new Font("Segoe UI", 9F), ForeColor = Slate300 };
            lblStats = new Label { Text = "", Dock = DockStyle.Right, Width = 210, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 10, 0), Font = new Font("Consolas", 8.5F), ForeColor = Slate300 };
            btnEnd = MakeToolButton("Encerrar atendimento", Color.FromArgb(220, 38, 38), 160);
            btnEnd.Click += (s, e) => Close();
            btnFullScreen = MakeToolButton("Tela cheia (F11)", Slate700, 130);
            btnFullScreen.Click += (s, e) => ToggleFullScreen();
            btnQuality = MakeToolButton("Imagem: " + KvmProtocol.ProfileName(profile), Slate700, 160);
            btnQuality.Click += (s, e) => CycleQuality();
            btnMonitor = MakeToolButton("Monitor", Slate700, 170);
            btnMonitor.Visible = false;
            btnMonitor.Click += (s, e) => CycleDisplay();
            // Docking is resolved from the last-added control back: btnEnd ends at the far right,
            // the others line up to its left, and lblStatus, added first with Fill, takes the
            // remaining width.
            bar.Controls.Add(lblStatus);
            bar.Controls.Add(lblStats);
            bar.Controls.Add(btnMonitor);
            bar.Controls.Add(btnQuality);
            bar.Controls.Add(btnFullScreen);
            bar.Controls.Add(btnEnd);

            canvas = new RemoteCanvas { Dock = DockStyle.Fill, BackColor = Slate900 };
            canvas.Paint += Canvas_Paint;
            WireInput();

            // The canvas is added before the bar, so the bar docks to the top first and the canvas
            // fills the rest below it.
            Controls.Add(canvas);
            Controls.Add(bar);
        }

        private static Button MakeToolButton(string text, Color back, int width)
        {
            // TabStop false keeps the buttons out of tab order, and every click handler gives
            // focus back to the canvas.
            return new Button { Text = text, Dock = DockStyle.Right, Width = width, FlatStyle = FlatStyle.Flat, BackColor = back, ForeColor = Color.White, Font = new Font("Segoe UI", 9F, FontStyle.Bold), TabStop = false, FlatAppearance = { BorderSize = 0 } };
        }

        private void SetStatus(string text)
        {
            // The text is stored even when no handle exists yet, because Canvas_Paint draws
            // statusText directly.
            statusText = text ?? "";
            if (IsDisposed || !IsHandleCreated) return;
            // Marshalled with BeginInvoke because socket threads call this; an exception from a
            // form closing between the check and the call is ignored.
            try { BeginInvoke(new Action(() => { lblStatus.Text = statusText; canvas.Invalidate(); })); } catch { }
        }

        // Where the remote desktop is drawn inside the canvas, preserving aspect ratio.
        private Rectangle GetImageBounds(Size remote)
        {
            Size s = canvas.ClientSize;
            // An empty result, for example from a canvas of zero size, tells callers there is
            // nothing to draw or map to.
            if (remote.Width <= 0 || remote.Height <= 0 || s.Width <= 0 || s.Height <= 0) return Rectangle.Empty;
            // Example: canvas 1180 x 680 and remote 1920 x 1080 give ratio min(0.6146, 0.6296) =
            // 0.6146, so w = 1180, h = round(663.75) = 664, and the image sits at (0, 8).
            double ratio = Math.Min((double)s.Width / remote.Width, (double)s.Height / remote.Height);
            int w = Math.Max(1, (int)Math.Round(remote.Width * ratio));
            int h = Math.Max(1, (int)Math.Round(remote.Height * ratio));
            return new Rectangle((s.Width - w) / 2, (s.Height - h) / 2, w, h);
        }

        private void Canvas_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            bool hasFrame = false;
            lock (frameLock)
            {
                Rectangle dest = frame != null ? GetImageBounds(frame.Size) : Rectangle.Empty;
                // The background is cleared only when the paint request reaches outside the image;
                // inside it, the copied pixels cover everything.
                if (dest.IsEmpty || !dest.Contains(e.ClipRectangle)) g.Clear(Slate900);

                // Only the intersection of the paint request and the image is drawn.
                // Drawing the full image for every small repaint makes FullHD/4K
                // sessions look choppy even when the remote desktop is almost idle.
                Rectangle clip = Rectangle.Intersect(dest, e.ClipRectangle);
                if (!clip.IsEmpty)
                {
                    float scaleX = (float)frame.Width / dest.Width;
                    float scaleY = (float)frame.Height / dest.Height;
                    // Turns the canvas clip into frame pixels. Example: dest (0, 8, 1180, 664)
                    // over a 1920-wide frame gives a scale of about 1.627, so a clip starting at
                    // canvas x 100 reads from frame x 162.7.
                    RectangleF source = new RectangleF((clip.X - dest.X) * scaleX, (clip.Y - dest.Y) * scaleY, clip.Width * scaleX, clip.Height * scaleY);
                    // At 1:1 scale, nearest neighbour copies pixels exactly; when scaled, bilinear
                    // smooths the result.
                    g.InterpolationMode = dest.Size == frame.Size ? InterpolationMode.NearestNeighbor : InterpolationMode.Bilinear;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    // SourceCopy writes the frame pixels without blending. It is put back to
                    // SourceOver so the translucent cursor ring blends.
                    g.CompositingMode = CompositingMode.SourceCopy;
                    g.DrawImage(frame, clip, source, GraphicsUnit.Pixel);
                    g.CompositingMode = CompositingMode.SourceOver;
                    DrawRemoteCursor(g, dest);
                }
                // True whenever a frame exists and the canvas has a size, even if this paint
                // request missed the image.
                hasFrame = !dest.IsEmpty;
            }

            // Status overlay is only drawn when there is nothing to show yet or the
            // screen is blank. Drawing it over the live desktop would flicker it.
            if (hasFrame && connected) return;
            using (Font f = new Font("Segoe UI", 12F, FontStyle.Bold))
            using (SolidBrush fore = new SolidBrush(hasFrame ? Color.White : Slate300))
            using (SolidBrush back = new SolidBrush(Color.FromArgb(190, 15, 23, 42)))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // The translucent fill dims the last desktop image under the status message when
                // there is a frame but no connection.
                if (hasFrame) g.FillRectangle(back, canvas.ClientRectangle);
                g.DrawString(statusText, f, fore, canvas.ClientRectangle, sf);
            }
        }

        private void UpdateMonitorButton()
        {
            // Runs on the UI thread; the receive path reaches it through BeginInvoke.
            btnMonitor.Visible = displays.Length > 1;
            btnMonitor.Text = KvmProtocol.DisplayName(selectedDisplay) + " ▸";
        }

        private void CycleDisplay()
        {
            if (displays.Length < 2 || !connected) return;
            // If selectedDisplay is not in the list, IndexOf gives -1 and (−1 + 1) % n selects the
            // first display.
            int current = Array.IndexOf(displays, selectedDisplay);
            selectedDisplay = displays[(current + 1) % displays.Length];
            socket.SendBinary(KvmProtocol.SetDisplay(selectedDisplay), 0, 6);
            UpdateMonitorButton();
            canvas.Focus();
        }

        // ------------------------------------------------------------- quality
        private void CycleQuality()
        {
            // Any value other than 1 or 2 also moves to 1.
            profile = profile == 1 ? 2 : profile == 2 ? 0 : 1;
            btnQuality.Text = "Imagem: " + KvmProtocol.ProfileName(profile);
            // While disconnected, only the local choice changes; the handshake in Socket_OnText
            // sends it later if it is not 1.
            if (connected) socket.SendBinary(KvmProtocol.Profile(profile), 0, 5);
            canvas.Focus();
        }

        // ----------------------------------------------------------- full screen
        private FormWindowState previousWindowState = FormWindowState.Normal;

        private void ToggleFullScreen()
        {
            // fullScreen is declared further down, next to WireInput.
            fullScreen = !fullScreen;
            if (fullScreen)
            {
                // The state is saved so leaving full screen can restore a maximized or normal
                // window.
                previousWindowState = WindowState;
                // Going through Normal before removing the border makes the later Maximized take
                // effect again, even if the window was maximized already.
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Maximized;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                WindowState = previousWindowState;
            }
            btnFullScreen.Text = fullScreen ? "Sair da tela cheia (F11)" : "Tela cheia (F11)";
            canvas.Focus();
        }

        private void Socket_OnClosed(RelaySocket closed, string reason)
        {
            // Cleared first, so input stops being sent even when no reconnect follows.
            connected = false;
            if (closing) return;
            // A rejection by the server ends the session without any retry.
            if (closed.RejectedByServer) { SetStatus(frame == null ? "Não foi possível abrir a tela remota: a sessão foi encerrada ou recusada." : "Atendimento encerrado."); return; }
            if (reconnectAttempts >= MaxReconnectAttempts) { SetStatus((frame == null ? "Não foi possível abrir a tela remota. " : "Conexão perdida. ") + reason); return; }
            reconnectAttempts++;
            SetStatus(frame == null ? "Conectando ao computador remoto…" : "Reconectando…");
            // Delay grows 300 ms per attempt: attempt 1 waits 300 ms and attempt 5 waits 1500 ms.
            // With a limit of 10, the longest wait is 3000 ms, equal to the cap.
            Task.Delay(Math.Min(3000, 300 * reconnectAttempts)).ContinueWith((_) =>
            {
                // The continuation runs off the UI thread, so the reconnect is marshalled back,
                // and closing is checked again because the form may have closed during the delay.
                try { BeginInvoke(new Action(() => { if (!closing && !IsDisposed) ConnectSocket(); })); } catch { }
            });
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Focus on the canvas is what lets it receive MouseWheel events.
            canvas.Focus();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Set before the socket is closed, so the Socket_OnClosed that follows returns early
            // and does not reconnect.
            closing = true;
            connected = false;
            Application.RemoveMessageFilter(this);
            repaintTimer.Stop();
            repaintTimer.Dispose();
            socket.Close("Atendimento encerrado pelo técnico.");
            // Disposed under the lock so a tile being drawn on the receive thread finishes first;
            // DrawTile then sees null and skips.
            lock (frameLock) { if (frame != null) { frame.Dispose(); frame = null; } }
            // Exceptions from the callback are ignored so base.OnFormClosed still runs.
            if (onSessionClosed != null) try { onSessionClosed(); } catch { }
            base.OnFormClosed(e);
        }
        // ------------------------------------------------------------- input
        // Mouse is captured on the canvas; keyboard is captured at application
        // level (PreFilterMessage) so key presses reach the remote computer
        // instead of the controls of this window.
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_KEYUP = 0x0101;
        private const int WM_SYSKEYDOWN = 0x0104;
        private const int WM_SYSKEYUP = 0x0105;
        private const int VK_SHIFT = 0x10;
        private const int VK_CONTROL = 0x11;
        private const int VK_MENU = 0x12;
        private const int VK_LWIN = 0x5B;
        private const int VK_F11 = 0x7A;
        private const int MouseMoveIntervalMs = 25;   // ~40 reports per second is plenty for the host cursor
        private readonly Stopwatch mouseMoveClock = Stopwatch.StartNew();
        /// <summary>
        /// Last remote point sent. It throttles moves in SendMouse and hides the remote cursor ring
        /// when it is near our own pointer.
        /// </summary>
        private Point lastRemotePoint = Point.Empty;

        private void WireInput()
        {
            // Plain moves are sent unforced and may be throttled; button and wheel events are
            // forced so none are dropped.
            canvas.MouseMove += (s, e) => SendMouse(0, e.Location, 0, false);
            canvas.MouseDown += (s, e) => { canvas.Focus(); SendMouse(ButtonFlag(e.Button, true), e.Location, 0, true); };
            canvas.MouseUp += (s, e) => SendMouse(ButtonFlag(e.Button, false), e.Location, 0, true);
            canvas.MouseWheel += (s, e) => SendMouse(0, e.Location, e.Delta, true);
            // Once the form is inactive the filter no longer sees key-ups, so modifiers held while
            // switching away, as with Alt+Tab, are released on the remote.
            Deactivate += (s, e) => ReleaseModifiers();
        }

        private bool fullScreen = false;
        private static int ButtonFlag(MouseButtons button, bool down)
        {
            switch (button)
            {
                case MouseButtons.Left: return down ? KvmProtocol.MouseLeftDown : KvmProtocol.MouseLeftUp;
                case MouseButtons.Right: return down ? KvmProtocol.MouseRightDown : KvmProtocol.MouseRightUp;
                case MouseButtons.Middle: return down ? KvmProtocol.MouseMiddleDown : KvmProtocol.MouseMiddleUp;
                // Other buttons map to 0 and are sent as a forced move with no button flag.
                default: return 0;
            }
        }

        // Maps a position inside the canvas onto the remote desktop, accounting for
        // the letterbox. Returns false when the point is outside the visible image.
        private bool TryMapToRemote(Point local, out Point remote)
        {
            remote = Point.Empty;
            Size remoteSize;
            lock (frameLock) { if (frame == null) return false; remoteSize = frame.Size; }
            Rectangle dest = GetImageBounds(remoteSize);
            if (dest.IsEmpty) return false;
            // The long multiply keeps the product from overflowing int. Example: local (590, 340),
            // dest (0, 8, 1180, 664), remote 1920 x 1080 gives x = 590·1920/1180 = 960 and y =
            // 332·1080/664 = 540.
            int x = (int)((long)(local.X - dest.X) * remoteSize.Width / dest.Width);
            int y = (int)((long)(local.Y - dest.Y) * remoteSize.Height / dest.Height);
            // Clamping sends points in the letterbox bars to the nearest edge pixel; false comes
            // back only when there is no frame or no image bounds.
            remote = new Point(Math.Max(0, Math.Min(remoteSize.Width - 1, x)), Math.Max(0, Math.Min(remoteSize.Height - 1, y)));
            return true;
        }

        private void SendMouse(int flags, Point local, int wheel, bool force)
        {
            if (!connected) return;
            Point remote;
            if (!TryMapToRemote(local, out remote)) return;
            if (!force)
            {
                // An unforced move is dropped when the point has not changed or when less than 25
                // ms passed since the last sent move; only sent moves restart the clock.
                if (remote == lastRemotePoint || mouseMoveClock.ElapsedMilliseconds < MouseMoveIntervalMs) return;
                mouseMoveClock.Restart();
            }
            lastRemotePoint = remote;
            byte[] msg = KvmProtocol.Mouse(flags, remote.X, remote.Y, wheel);
            socket.SendBinary(msg, 0, msg.Length);
        }

        private void SendKey(int virtualKey, bool down, bool extended)
        {
            if (!connected) return;
            byte[] msg = KvmProtocol.Key(virtualKey, down, extended);
            socket.SendBinary(msg, 0, msg.Length);
        }

        private void ReleaseModifiers()
        {
            SendKey(VK_SHIFT, false, false);
            SendKey(VK_CONTROL, false, false);
            SendKey(VK_MENU, false, false);
            // Left Windows is released with the extended flag set, unlike the other three
            // modifiers.
            SendKey(VK_LWIN, false, true);
        }

        public bool PreFilterMessage(ref Message m)
        {
            // Only key messages are taken; all other messages pass through untouched.
            if (m.Msg != WM_KEYDOWN && m.Msg != WM_KEYUP && m.Msg != WM_SYSKEYDOWN && m.Msg != WM_SYSKEYUP) return false;
            // Keys pressed while another window of the application is active stay local.
            if (closing || IsDisposed || Form.ActiveForm != this) return false;
            bool down = m.Msg == WM_KEYDOWN || m.Msg == WM_SYSKEYDOWN;
            // The low byte of wParam is the Win32 virtual-key code.
            int vk = (int)(m.WParam.ToInt64() & 0xFF);
            // Bit 24 of lParam is the Win32 extended-key flag, set for keys such as the right-hand
            // Ctrl and Alt.
            bool extended = ((m.LParam.ToInt64() >> 24) & 1) == 1;
            // F11 is always handled locally and never forwarded; it toggles on key-down only, and
            // both down and up are consumed.
            if (vk == VK_F11) { if (down) ToggleFullScreen(); return true; }
            // Returning false while disconnected lets keys work on this window's own controls.
            if (!connected) return false;
            SendKey(vk, down, extended);
            // Returning true consumes the message, so local controls and the Alt menu never see
            // it.
            return true;
        }
        // ------------------------------------------------------------- text
        private void Socket_OnText(string data)
        {
            // Either of these two strings starts the handshake: the options JSON with protocol
            // level and optional password, then the text "2", then the profile when it is not 1.
            if (data == "c" || data == "cr")
            {
                Dictionary<string, object> options = new Dictionary<string, object> { { "type", "options" }, { "lanbetra", KvmProtocol.ProtocolLevel } };
                if (!string.IsNullOrEmpty(unattendedPassword)) options["password"] = unattendedPassword;
                socket.SendText(new JavaScriptSerializer().Serialize(options));
                socket.SendText("2");
                if (profile != 1) socket.SendBinary(KvmProtocol.Profile(profile), 0, 5);
                // Set only after the handshake messages are queued, so no input is sent ahead of
                // them.
                connected = true;
                reconnectAttempts = 0;
                SetStatus(frame == null ? "Conectado. Aguardando a tela do computador remoto…" : "Controlando o computador remoto.");
                return;
            }
            // Other text that is not a JSON object is ignored.
            if (!data.StartsWith("{")) return;
            try
            {
                Dictionary<string, object> message = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(data);
                // Only messages whose type is "console" change the status; all others are dropped.
                if (message == null || !message.ContainsKey("type") || !"console".Equals(message["type"] as string)) return;
                string text = message.ContainsKey("msg") ? message["msg"] as string : null;
                if (!string.IsNullOrEmpty(text)) SetStatus(text);
                else if (frame != null) SetStatus("Controlando o computador remoto.");
            }
            catch { }
        }

        // ------------------------------------------------------------- binary
        private void Socket_OnBinary(byte[] data, int len)
        {
            // Console messages are JSON text that the relay framed as binary.
            if (len > 0 && data[0] == (byte)'{') { Socket_OnText(Encoding.UTF8.GetString(data, 0, len)); return; }
            // Counted before parsing, so bytes that fail to parse still count toward the Mb/s
            // figure; JSON text forwarded above does not.
            System.Threading.Interlocked.Add(ref bytesInWindow, len);
            KvmMessage msg = KvmProtocol.Parse(data, len);
            // Messages KvmProtocol.Parse cannot read are dropped.
            if (msg == null) return;
            switch (msg.Command)
            {
                case KvmProtocol.CmdScreenSize:
                    lock (frameLock)
                    {
                        // The agent can switch monitors and resolution without reconnecting.
                        if (frame == null || frame.Width != msg.Width || frame.Height != msg.Height)
                        {
                            if (frame != null) frame.Dispose();
                            frame = new Bitmap(msg.Width, msg.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                        }
                        // The whole frame is marked dirty. When the size is unchanged, the old
                        // pixels stay until new tiles arrive.
                        dirty = new Rectangle(0, 0, msg.Width, msg.Height);
                    }
                    SetStatus("Controlando o computador remoto — " + msg.Width + " x " + msg.Height);
                    break;

                case KvmProtocol.CmdTile:
                    DrawTile(data, msg);
                    break;

                case KvmProtocol.CmdFrameEnd:
                    // The frame sequence is sent back in the acknowledgement; framesInWindow
                    // becomes the qps figure.
                    socket.SendBinary(KvmProtocol.FrameAck(msg.Sequence), 0, 8);
                    System.Threading.Interlocked.Increment(ref framesInWindow);
                    lastDelayMs = msg.DelayMs;
                    break;

                case KvmProtocol.CmdCursorPosition:
                    lock (frameLock)
                    {
                        // Marking both the old and the new box dirty erases the ring at its old
                        // place and draws it at the new one.
                        AddDirty(CursorBox(remoteCursor));
                        remoteCursor = new Point(msg.X, msg.Y);
                        remoteCursorMovedAt = statsClock.ElapsedMilliseconds;
                        AddDirty(CursorBox(remoteCursor));
                    }
                    break;

                case KvmProtocol.CmdCursorShape:
                    Cursor shape = CursorFromType(msg.CursorType);
                    // Cursor objects on a control must be set on the UI thread.
                    try { BeginInvoke(new Action(() => { canvas.Cursor = shape; })); } catch { }
                    break;

                case KvmProtocol.CmdDisplays:
                    // A missing list is treated as empty, which hides the monitor button.
                    displays = msg.Displays ?? new int[0];
                    selectedDisplay = msg.SelectedDisplay;
                    try { BeginInvoke(new Action(() => UpdateMonitorButton())); } catch { }
                    break;
            }
        }

        private void DrawTile(byte[] data, KvmMessage msg)
        {
            try
            {
                // The stream reads the encoded image directly from its range inside the received
                // buffer, without copying it.
                using (MemoryStream ms = new MemoryStream(data, msg.ImageOffset, msg.ImageLength, false))
                using (Image tile = Image.FromStream(ms, false, false))
                {
                    lock (frameLock)
                    {
                        // The frame can be gone when the form closed while the tile was decoding.
                        if (frame == null) return;
                        // The tile is placed at its decoded size; parts outside the bitmap are
                        // clipped by the Graphics.
                        Rectangle area = new Rectangle(msg.X, msg.Y, tile.Width, tile.Height);
                        using (Graphics g = Graphics.FromImage(frame))
                        {
                            // No SourceCopy here: under Mono's libgdiplus it copies the decoded JPEG's empty
                            // alpha byte and the frame then paints as transparent. JPEG tiles are opaque, so
                            // the default SourceOver draws the same pixels.
                            g.InterpolationMode = InterpolationMode.NearestNeighbor;
                            g.DrawImage(tile, area);
                        }
                        AddDirty(area);
                    }
                }
            }
            catch (Exception ex) { DebugLogManager.LogException("VIEWER", "Bloco de imagem inválido", ex); }
        }

        private void AddDirty(Rectangle area)
        {
            // Empty areas are ignored, so the box of an absent cursor adds nothing. Callers hold
            // frameLock.
            if (area.IsEmpty) return;
            // The union is a bounding box, so two distant tiles also mark everything between them.
            dirty = dirty.IsEmpty ? area : Rectangle.Union(dirty, area);
        }

        private static Rectangle CursorBox(Point p)
        {
            if (p.X < 0) return Rectangle.Empty;
            // A 48 x 48 remote-pixel box centred on the point; it may extend past the frame edge,
            // and Invalidate clips it to the canvas.
            return new Rectangle(p.X - 24, p.Y - 24, 48, 48);
        }

        // ------------------------------------------------------------- repaint
        // Runs at most ~60x per second. One Invalidate covers the whole accumulated
        // dirty region, so a burst of tiles costs exactly one repaint request.
        private void RepaintTick()
        {
            Rectangle region;
            Size remote;
            lock (frameLock)
            {
                region = dirty;
                dirty = Rectangle.Empty;
                remote = frame != null ? frame.Size : Size.Empty;
            }
            if (!region.IsEmpty && !remote.IsEmpty)
            {
                Rectangle dest = GetImageBounds(remote);
                if (!dest.IsEmpty)
                {
                    double sx = (double)dest.Width / remote.Width;
                    double sy = (double)dest.Height / remote.Height;
                    // Scales the remote rectangle to canvas pixels with a 2-pixel margin for
                    // bilinear edges. Example: region (0, 0, 64, 64), scale 0.6146, dest (0, 8)
                    // gives (-2, 6) to (42, 50).
                    Rectangle redraw = Rectangle.FromLTRB(
                        (int)Math.Floor(dest.X + region.Left * sx) - 2,
                        (int)Math.Floor(dest.Y + region.Top * sy) - 2,
                        (int)Math.Ceiling(dest.X + region.Right * sx) + 2,
                        (int)Math.Ceiling(dest.Y + region.Bottom * sy) + 2);
                    canvas.Invalidate(redraw);
                }
            }

            long now = statsClock.ElapsedMilliseconds;
            // The stats line updates at most once per second; ticks in between only invalidate.
            if (now - lastStatsAt < 1000) return;
            // Dividing by the real interval corrects for ticks that arrive late.
            double seconds = (now - lastStatsAt) / 1000.0;
            lastStatsAt = now;
            // The receive thread keeps counting; each count is taken and zeroed in one step.
            int qps = (int)Math.Round(System.Threading.Interlocked.Exchange(ref framesInWindow, 0) / seconds);
            // Example: 1,250,000 bytes in 1 s gives 1,250,000 · 8 / 1,000,000 = 10.0 Mb/s.
            double mbps = System.Threading.Interlocked.Exchange(ref bytesInWindow, 0) * 8.0 / seconds / 1000000.0;
            lblStats.Text = connected
                ? qps + " qps · " + (lastDelayMs < 0 ? "-- ms" : lastDelayMs + " ms") + " · " + mbps.ToString("0.0") + " Mb/s"
                : "";
        }

        private void DrawRemoteCursor(Graphics g, Rectangle dest)
        {
            // Called from Canvas_Paint while frameLock is held.
            if (remoteCursor.X < 0 || frame == null) return;
            // Only shown while it is actually moving and away from our own pointer,
            // so the host's own cursor image is the one the technician normally sees.
            if (statsClock.ElapsedMilliseconds - remoteCursorMovedAt > 3000) return;
            // The ring is hidden when it is within 16 remote pixels of the last point we sent on
            // both axes.
            if (Math.Abs(remoteCursor.X - lastRemotePoint.X) < 16 && Math.Abs(remoteCursor.Y - lastRemotePoint.Y) < 16) return;
            // The inverse of TryMapToRemote: remote pixels scaled into the letterboxed canvas
            // rectangle.
            float x = dest.X + (float)remoteCursor.X * dest.Width / frame.Width;
            float y = dest.Y + (float)remoteCursor.Y * dest.Height / frame.Height;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen ring = new Pen(Color.FromArgb(16, 185, 129), 2F))
            using (Pen shadow = new Pen(Color.FromArgb(200, 15, 23, 42), 4F))
            {
                // The wider dark pen goes first, so the green ring shows with a dark outline.
                g.DrawEllipse(shadow, x - 7, y - 7, 14, 14);
                g.DrawEllipse(ring, x - 7, y - 7, 14, 14);
            }
        }

        // Maps the cursor type sent by the agent onto a local cursor.
        private static Cursor CursorFromType(int type)
        {
            // Values without a case fall back to the default arrow.
            switch (type)
            {
                case 2: return Cursors.Cross;
                case 3: return Cursors.Hand;
                case 4: return Cursors.Help;
                case 5: return Cursors.IBeam;
                case 8: return Cursors.SizeNESW;
                case 9: return Cursors.SizeNS;
                case 10: return Cursors.SizeNWSE;
                case 11: return Cursors.SizeWE;
                case 13: return Cursors.AppStarting;
                case 15: return Cursors.No;
                case 16: return Cursors.VSplit;
                case 17: return Cursors.HSplit;
                default: return Cursors.Default;
            }
        }
    }

    /// <summary>
    /// Filled by KvmProtocol.Parse. Socket_OnBinary reads only the fields that match Command: size
    /// for screen size, position and image range for tiles, sequence and delay for frame end.
    /// </summary>
    public class KvmMessage
    {
        public int Command;
        public int X, Y, Width, Height;
        /// <summary>
        /// Position and length of the encoded tile image inside the received buffer; DrawTile reads
        /// from this range.
        /// </summary>
        public int ImageOffset, ImageLength;
        public int[] Displays;
        public int SelectedDisplay;
        public uint Sequence;
        public int DelayMs;
        public int CursorType;
    }
}
