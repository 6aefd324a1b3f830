/*
 * Holds one outbound WebSocket connection to a relay and moves messages both ways on background
 * tasks. Connect starts RunAsync and returns at once. RunAsync connects, starts a single send
 * loop, and then runs the receive loop until the socket closes or is cancelled. Outgoing messages
 * pass through a concurrent queue and a semaphore. PendingBytes counts bytes that have been queued
 * but not yet written. FireClosed is the one shutdown path: it cancels both loops and raises
 * OnClosed at most once.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MeshAssistant
{
    /// <summary>
    /// WebSocket client that tunnels the remote-support session through a relay.
    /// <para>
    /// The connection is outbound only and is authorised with a relay-issued ticket. Outgoing
    /// messages are queued and written by a single background send loop; received text and
    /// binary messages are raised as events.
    /// </para>
    /// </summary>
    public class RelaySocket : IDisposable
    {
        public event Action OnOpen;
        public event Action<string> OnText;
        /// <summary>
        /// Receives the message bytes and their valid length.
        /// </summary>
        public event Action<byte[], int> OnBinary;
        public event Action<string> OnClosed;

        private readonly ConcurrentQueue<Outgoing> queue = new ConcurrentQueue<Outgoing>();
        private readonly SemaphoreSlim queueSignal = new SemaphoreSlim(0);
        private ClientWebSocket ws;
        private CancellationTokenSource cts;
        /// <summary>
        /// Grows in Enqueue before the item is queued and shrinks only after SendAsync finishes, so
        /// it never counts less than what is still waiting.
        /// </summary>
        private long pendingBytes;
        /// <summary>
        /// Set to 1 by the first FireClosed, which makes later calls do nothing.
        /// </summary>
        private int closedFlag;

        public bool IsOpen { get { return ws != null && ws.State == WebSocketState.Open; } }
        /// <summary>
        /// Set only when a connect failure's exception chain mentions status 401, 403 or 410 in
        /// quotes.
        /// </summary>
        public bool RejectedByServer { get; private set; }
        public long PendingBytes { get { return Interlocked.Read(ref pendingBytes); } }

        /// <summary>
        /// Returns before the connection is made, so callers should wait for OnOpen or OnClosed. A
        /// null ticket is sent as an empty header value.
        /// </summary>
        public void Connect(Uri relayUri, string ticket)
        {
            try
            {
                // Adds TLS 1.2 to the process-wide protocols and keeps any protocols already
                // enabled. Any failure here is ignored.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch (Exception) { }

            cts = new CancellationTokenSource();
            ws = new ClientWebSocket();
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            ws.Options.SetRequestHeader("x-relay-ticket", ticket ?? string.Empty);

            Task.Run(() => RunAsync(relayUri));
        }

        private async Task RunAsync(Uri relayUri)
        {
            try
            {
                // The linked source cancels the connect after 15 seconds, or sooner if cts is
                // cancelled, for example by Close.
                using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
                {
                    connectTimeout.CancelAfter(TimeSpan.FromSeconds(15));
                    await ws.ConnectAsync(relayUri, connectTimeout.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                DebugLogManager.LogException("RELAY", "Falha ao conectar no relay", ex);
                // Walks the whole InnerException chain because the status code can appear in any
                // wrapped exception.
                for (Exception inner = ex; inner != null; inner = inner.InnerException)
                {
                    if (System.Text.RegularExpressions.Regex.IsMatch(inner.Message ?? string.Empty, @"'(401|403|410)'"))
                    {
                        RejectedByServer = true;
                    }
                }
                FireClosed("Não foi possível conectar ao servidor de relay.");
                return;
            }

            DebugLogManager.Log("RELAY", "Túnel conectado ao relay.");
            if (OnOpen != null) { try { OnOpen(); } catch (Exception) { } }

            // The send loop starts only after a successful connect. Until then nothing dequeues,
            // and SendText and SendBinary drop messages while IsOpen is false.
            Task sender = Task.Run(() => SendLoopAsync());
            string reason = "Conexão encerrada.";
            try
            {
                await ReceiveLoopAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                reason = "Conexão perdida: " + ex.Message;
            }
            // FireClosed cancels cts, which ends the send loop's wait. That is why awaiting sender
            // afterwards does not hang.
            FireClosed(reason);
            try { await sender.ConfigureAwait(false); } catch (Exception) { }
        }

        private async Task ReceiveLoopAsync()
        {
            var buffer = new byte[65536];
            using (var ms = new MemoryStream())
            {
                while (ws.State == WebSocketState.Open && !cts.IsCancellationRequested)
                {
                    // The stream is reused for each message and joins fragments until
                    // EndOfMessage.
                    ms.SetLength(0);
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token).ConfigureAwait(false);
                        if (result.MessageType == WebSocketMessageType.Close) return;
                        if (result.Count > 0) ms.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    int len = (int)ms.Length;
                    // Empty messages are skipped and raise no event.
                    if (len == 0) continue;
                    try
                    {
                        if (result.MessageType == WebSocketMessageType.Text)
                        {
                            if (OnText != null) OnText(Encoding.UTF8.GetString(ms.GetBuffer(), 0, len));
                        }
                        else
                        {
                            // Handlers get the stream's own buffer, which may be longer than len.
                            // The next message overwrites it, so a handler must copy any bytes it
                            // keeps.
                            if (OnBinary != null) OnBinary(ms.GetBuffer(), len);
                        }
                    }
                    catch (Exception ex)
                    {
                        DebugLogManager.LogException("RELAY", "Erro ao processar mensagem", ex);
                    }
                }
            }
        }

        private async Task SendLoopAsync()
        {
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    // Each Enqueue releases the semaphore once. The inner drain can empty the
                    // queue early, so a later wake may find nothing to send, and that is harmless.
                    await queueSignal.WaitAsync(cts.Token).ConfigureAwait(false);
                    Outgoing item;
                    while (queue.TryDequeue(out item))
                    {
                        // Sends go out one at a time from this single loop, because
                        // ClientWebSocket allows only one send at a time.
                        await ws.SendAsync(new ArraySegment<byte>(item.Data), item.Binary ? WebSocketMessageType.Binary : WebSocketMessageType.Text, true, cts.Token).ConfigureAwait(false);
                        Interlocked.Add(ref pendingBytes, -item.Data.Length);
                    }
                }
            }
            catch (Exception) { }
        }

        public void SendBinary(byte[] buf, int off, int len)
        {
            if (!IsOpen || buf == null || len <= 0) return;
            // The copy lets the caller reuse buf as soon as this returns.
            byte[] copy = new byte[len];
            Buffer.BlockCopy(buf, off, copy, 0, len);
            Enqueue(copy, true);
        }

        public void SendText(string text)
        {
            if (!IsOpen || text == null) return;
            Enqueue(Encoding.UTF8.GetBytes(text), false);
        }

        private void Enqueue(byte[] data, bool binary)
        {
            Interlocked.Add(ref pendingBytes, data.Length);
            queue.Enqueue(new Outgoing { Data = data, Binary = binary });
            try { queueSignal.Release(); } catch (Exception) { }
        }

        private void FireClosed(string reason)
        {
            if (Interlocked.Exchange(ref closedFlag, 1) != 0) return;
            // Cancelling stops both loops. The null check covers Close being called before
            // Connect.
            try { if (cts != null) cts.Cancel(); } catch (Exception) { }
            DebugLogManager.Log("RELAY", "Túnel encerrado: " + reason);
            if (OnClosed != null) { try { OnClosed(reason); } catch (Exception) { } }
        }

        public void Close(string reason)
        {
            ClientWebSocket local = ws;
            if (local != null && local.State == WebSocketState.Open)
            {
                try
                {
                    // Sends a normal close frame and waits at most one second for it.
                    local.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).Wait(1000);
                }
                catch (Exception) { }
            }
            FireClosed(reason ?? "Conexão encerrada.");
            // The socket is disposed after FireClosed, so OnClosed handlers still see this object
            // before its socket is released.
            try { if (local != null) local.Dispose(); } catch (Exception) { }
        }

        public void Dispose()
        {
            Close(null);
        }

        private class Outgoing
        {
            public byte[] Data;
            public bool Binary;
        }
    }
}
