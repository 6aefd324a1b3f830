// STAND-IN: the relay that tunnels a session between the viewer and the customer's computer,
// which can't be had here. Does the WebSocket upgrade itself on a loopback TcpListener (Mono's
// HttpListener has none) and hands the stream to the WebSocketProtocol package.
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace MeshAssistant
{
    public class Relay
    {
        private readonly TcpListener listener;
        private readonly SupportPanel panel;
        private readonly CustomerComputer computer;

        public Relay(int port, SupportPanel panel, CustomerComputer computer)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.panel = panel;
            this.computer = computer;
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); } catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handshake(client));
                }
            }) { IsBackground = true }.Start();
        }

        private void Handshake(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                string[] lines = ReadHeader(stream).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                string ticket = Header(lines, "x-relay-ticket"), key = Header(lines, "sec-websocket-key");
                BrokerSession session = ticket == null ? null : panel.FindSession(s => s.Ticket == ticket);
                string refusal = session == null || key == null ? "401 Unauthorized" : session.State == "ENDED" ? "410 Gone" : null;
                if (refusal != null)
                {
                    Write(stream, "HTTP/1.1 " + refusal + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    client.Close();
                    return;
                }
                string accept;
                using (var sha = SHA1.Create())
                    accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                Write(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
                panel.SetState(session, "ACTIVE");
                WebSocket socket = WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(20));
                computer.Serve(socket, session, client);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Relay: " + ex.Message);
                client.Close();
            }
        }

        private static string ReadHeader(NetworkStream stream)
        {
            var header = new StringBuilder();
            while (!header.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0 || header.Length > 16384) throw new InvalidOperationException("cabeçalho inválido");
                header.Append((char)b);
            }
            return header.ToString();
        }

        private static string Header(string[] lines, string name)
        {
            foreach (string line in lines)
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(colon + 1).Trim();
            }
            return null;
        }

        private static void Write(NetworkStream stream, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            stream.Write(data, 0, data.Length);
        }
    }
}
