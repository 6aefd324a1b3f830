// STAND-IN: the customer's computer behind the relay, which can't be had here. Its desktop is
// drawn with System.Drawing into two top-down 32bpp buffers (ScreenGrabber's layout; ScreenGrabber
// needs Windows GDI) and streamed with the project's own agent-side classes: FrameDiffer,
// FrameEncoder, FrameQos and RemoteMediaManager.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace MeshAssistant
{
    public class CustomerComputer
    {
        /// <summary>Monitors 1 and 2, of different sizes.</summary>
        private static readonly Size[] Monitors = { new Size(1024, 600), new Size(800, 480) };
        private static readonly Font font = new Font("DejaVu Sans", 12F);
        private static readonly Font big = new Font("DejaVu Sans", 28F, FontStyle.Bold);
        private readonly object sync = new object();
        private readonly string name;
        private readonly StringBuilder typed = new StringBuilder();
        private readonly List<KeyValuePair<int, Point>> clicks = new List<KeyValuePair<int, Point>>();
        private readonly List<Link> links = new List<Link>();
        private Point pointer = new Point(200, 100);
        private int pointerMonitor = 1;
        private int wheel;
        private bool shift;

        public CustomerComputer(string name)
        {
            this.name = name;
        }

        /// <summary>Runs one relay link until it closes.</summary>
        public void Serve(WebSocket socket, BrokerSession session, TcpClient client)
        {
            var link = new Link(this, socket, session, client);
            lock (links) links.Add(link);
            Console.WriteLine("Técnico conectado ao relay (sessão " + session.Id + ").");
            try { link.Run(); }
            finally { lock (links) links.Remove(link); }
            Console.WriteLine("Link do relay fechado (sessão " + session.Id + ").");
        }

        /// <summary>Cuts every relay link without a close handshake, as a lost network would.</summary>
        public void DropLinks()
        {
            lock (links) foreach (Link link in links) link.Drop();
        }

        public BrokerSession LinkedSession()
        {
            lock (links) return links.Count > 0 ? links[links.Count - 1].Session : null;
        }

        /// <summary>Closes this computer's side of a session that has ended.</summary>
        public void EndSession(BrokerSession session)
        {
            lock (links) foreach (Link link in links) if (link.Session == session) link.End("O cliente encerrou o atendimento.");
        }

        private static Rectangle TextArea(Size screen)
        {
            return new Rectangle(40, 150, screen.Width - 80, 110);
        }

        private void OnKey(byte[] m)
        {
            bool down = m[4] == 0 || m[4] == 4;
            int vk = m[5];
            lock (sync)
            {
                if (vk == 0x10 || vk == 0xA0 || vk == 0xA1) shift = down;
                else if (!down) return;
                else if (vk == 0x08 && typed.Length > 0) typed.Length--;
                else if (vk == 0x20 || (vk >= 0x30 && vk <= 0x39)) typed.Append((char)vk);
                else if (vk >= 0x41 && vk <= 0x5A) typed.Append(shift ? (char)vk : char.ToLowerInvariant((char)vk));
                if (typed.Length > 70) typed.Remove(0, typed.Length - 70);
            }
        }

        private void OnMouse(byte[] m, int len, int monitor)
        {
            int flags = (m[4] << 8) | m[5];
            lock (sync)
            {
                pointer = new Point((m[6] << 8) | m[7], (m[8] << 8) | m[9]);
                pointerMonitor = monitor;
                if ((flags & (KvmProtocol.MouseLeftDown | KvmProtocol.MouseRightDown)) != 0)
                    clicks.Add(new KeyValuePair<int, Point>(monitor, pointer));
                if (clicks.Count > 50) clicks.RemoveAt(0);
                if (len >= 12) wheel += (short)((m[10] << 8) | m[11]);
            }
        }

        /// <summary>Draws monitor's desktop into a top-down 32bpp buffer; returns the pointer when it is on that monitor.</summary>
        private Point? Draw(IntPtr bits, int monitor)
        {
            Size size = Monitors[monitor - 1];
            using (var bitmap = new Bitmap(size.Width, size.Height, size.Width * 4, PixelFormat.Format32bppRgb, bits))
            using (Graphics g = Graphics.FromImage(bitmap))
            lock (sync)
            {
                g.Clear(monitor == 1 ? Color.FromArgb(0, 90, 158) : Color.FromArgb(20, 110, 80));
                g.FillRectangle(Brushes.Black, 0, 0, size.Width, 44);
                g.DrawString(name + " — Monitor " + monitor + " (" + size.Width + " x " + size.Height + ")", font, Brushes.White, 14, 12);
                g.DrawString(DateTime.Now.ToString("HH:mm:ss"), big, Brushes.White, 40, 70);
                Rectangle area = TextArea(size);
                g.FillRectangle(Brushes.White, area);
                g.DrawString("Texto digitado: " + typed, font, Brushes.Black, area);
                g.DrawString("Rolagem do mouse: " + wheel, font, Brushes.White, 40, area.Bottom + 14);
                using (var mark = new Pen(Color.Gold, 3F))
                    foreach (var click in clicks)
                        if (click.Key == monitor) g.DrawEllipse(mark, click.Value.X - 10, click.Value.Y - 10, 20, 20);
                if (pointerMonitor != monitor) return null;
                Point p = pointer;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var arrow = new[] { p, new Point(p.X, p.Y + 18), new Point(p.X + 5, p.Y + 13), new Point(p.X + 12, p.Y + 13) };
                g.FillPolygon(Brushes.White, arrow);
                g.DrawPolygon(Pens.Black, arrow);
                return p;
            }
        }

        /// <summary>One relay link: the viewer's messages in, the desktop out.</summary>
        private class Link
        {
            private readonly CustomerComputer computer;
            private readonly WebSocket socket;
            private readonly TcpClient client;
            private readonly object sendLock = new object();
            private readonly FrameQos qos = new FrameQos();
            private readonly FrameEncoder encoder = new FrameEncoder();
            private readonly IntPtr[] buffers = new IntPtr[2];
            private volatile bool started, closed;
            private volatile int requestedMonitor = 1;
            private int monitor, current, cursorType = -1;
            private Point lastCursor = new Point(-1, -1);
            private bool forceFull, toldCustomer;

            public BrokerSession Session { get; private set; }

            public Link(CustomerComputer computer, WebSocket socket, BrokerSession session, TcpClient client)
            {
                this.computer = computer;
                this.socket = socket;
                this.client = client;
                Session = session;
            }

            public void Run()
            {
                try
                {
                    SendText("c");
                    new Thread(ReceiveLoop) { IsBackground = true }.Start();
                    var clock = Stopwatch.StartNew();
                    bool changedLast = true;
                    while (!closed && socket.State == WebSocketState.Open)
                    {
                        int interval = qos.TargetIntervalMs(changedLast);
                        int wait = interval - (int)clock.ElapsedMilliseconds;
                        Thread.Sleep(Math.Max(5, wait));
                        if (!started || qos.ShouldHold(0)) continue;
                        clock.Restart();
                        changedLast = Tick();
                    }
                }
                catch (Exception ex) { if (!closed) Console.WriteLine("Link: " + ex.Message); }
                finally
                {
                    closed = true;
                    try { client.Close(); } catch (Exception) { }
                    foreach (IntPtr b in buffers) if (b != IntPtr.Zero) Marshal.FreeHGlobal(b);
                }
            }

            private bool Tick()
            {
                if (monitor != requestedMonitor)
                {
                    monitor = requestedMonitor;
                    Size s = Monitors[monitor - 1];
                    for (int i = 0; i < 2; i++)
                    {
                        if (buffers[i] != IntPtr.Zero) Marshal.FreeHGlobal(buffers[i]);
                        buffers[i] = Marshal.AllocHGlobal(s.Width * 4 * s.Height);
                    }
                    SendBinary(new byte[] { 0, KvmProtocol.CmdDisplays, 0, 12, 0, 2, 0, (byte)monitor, 0, 1, 0, 2 });
                    SendBinary(new byte[] { 0, KvmProtocol.CmdScreenSize, 0, 8, (byte)(s.Width >> 8), (byte)s.Width, (byte)(s.Height >> 8), (byte)s.Height });
                    forceFull = true;
                }
                Size size = Monitors[monitor - 1];
                int stride = size.Width * 4, next = 1 - current;
                Point? pointer = computer.Draw(buffers[next], monitor);
                var changed = new bool[FrameDiffer.TilesAcross(size.Width) * FrameDiffer.TilesAcross(size.Height)];
                int count = FrameDiffer.FindChangedTiles(buffers[next], buffers[current], size.Width, size.Height, stride, changed);
                if (forceFull) { for (int i = 0; i < changed.Length; i++) changed[i] = true; count = changed.Length; forceFull = false; }
                if (count > 0)
                {
                    qos.NoteActivity();
                    int quality, refineQuality;
                    qos.GetQuality((double)count / changed.Length, out quality, out refineQuality);
                    int bytes = 0;
                    foreach (byte[] command in encoder.Encode(buffers[next], stride, FrameDiffer.MergeTiles(changed, size.Width, size.Height, 256), quality))
                    {
                        SendBinary(command);
                        bytes += command.Length;
                    }
                    uint sequence = qos.NextSequence();
                    int delay = Math.Max(0, Math.Min(65535, qos.DelayMs));
                    SendBinary(new byte[] { 0, KvmProtocol.CmdFrameEnd, 0, 10, (byte)(sequence >> 24), (byte)(sequence >> 16), (byte)(sequence >> 8), (byte)sequence, (byte)(delay >> 8), (byte)delay });
                    RemoteMediaManager.RecordFrame(count, changed.Length, bytes);
                    current = next;
                    if (!toldCustomer) { toldCustomer = true; SendConsole("O cliente foi avisado: atendimento remoto em andamento."); }
                }
                if (pointer.HasValue && RemoteMediaManager.ShouldRenderHostCursor())
                {
                    Point p = pointer.Value;
                    if (p != lastCursor) SendBinary(new byte[] { 0, KvmProtocol.CmdCursorPosition, 0, 8, (byte)(p.X >> 8), (byte)p.X, (byte)(p.Y >> 8), (byte)p.Y });
                    lastCursor = p;
                    int type = TextArea(size).Contains(p) ? 5 : 0;
                    if (type != cursorType) SendBinary(new byte[] { 0, KvmProtocol.CmdCursorShape, 0, 5, (byte)type });
                    cursorType = type;
                }
                return count > 0;
            }

            private void ReceiveLoop()
            {
                var buffer = new byte[65536];
                try
                {
                    while (!closed)
                    {
                        int len = 0;
                        WebSocketReceiveResult result;
                        do
                        {
                            result = socket.ReceiveAsync(new ArraySegment<byte>(buffer, len, buffer.Length - len), CancellationToken.None).GetAwaiter().GetResult();
                            if (result.MessageType == WebSocketMessageType.Close) { closed = true; return; }
                            len += result.Count;
                        } while (!result.EndOfMessage && len < buffer.Length);
                        if (result.MessageType == WebSocketMessageType.Text) OnText(Encoding.UTF8.GetString(buffer, 0, len));
                        else if (len >= 4) OnBinary(buffer, len);
                    }
                }
                catch (Exception) { closed = true; }
            }

            private void OnText(string text)
            {
                if (text == "2") { started = true; return; }
                var options = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
                if (options != null && options.ContainsKey("lanbetra"))
                    qos.AckEnabled = Convert.ToInt32(options["lanbetra"]) >= KvmProtocol.ProtocolLevel;
            }

            private void OnBinary(byte[] m, int len)
            {
                switch ((m[0] << 8) | m[1])
                {
                    case KvmProtocol.CmdKey: if (len >= 6) computer.OnKey(m); break;
                    case KvmProtocol.CmdMouse: if (len >= 10) computer.OnMouse(m, len, monitor); break;
                    case KvmProtocol.CmdFrameAck: if (len >= 8) qos.OnAck(((uint)m[4] << 24) | ((uint)m[5] << 16) | ((uint)m[6] << 8) | m[7]); break;
                    case KvmProtocol.CmdProfile:
                        if (len < 5) break;
                        qos.ProfileOverride = m[4];
                        Console.WriteLine("Perfil de imagem: " + KvmProtocol.ProfileName(m[4]));
                        break;
                    case KvmProtocol.CmdSetDisplay:
                        int id = len >= 6 ? (m[4] << 8) | m[5] : 0;
                        if (id == 1 || id == 2) requestedMonitor = id;
                        break;
                }
            }

            private void SendConsole(string message)
            {
                SendText(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "type", "console" }, { "msg", message } }));
            }

            private void SendText(string text)
            {
                Send(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text);
            }

            private void SendBinary(byte[] data)
            {
                Send(data, WebSocketMessageType.Binary);
            }

            private void Send(byte[] data, WebSocketMessageType type)
            {
                lock (sendLock) socket.SendAsync(new ArraySegment<byte>(data), type, true, CancellationToken.None).GetAwaiter().GetResult();
            }

            public void Drop()
            {
                closed = true;
                try { client.Close(); } catch (Exception) { }
            }

            public void End(string message)
            {
                try
                {
                    SendConsole(message);
                    lock (sendLock) socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "fim", CancellationToken.None).Wait(1000);
                }
                catch (Exception) { }
                Drop();
            }
        }
    }
}
