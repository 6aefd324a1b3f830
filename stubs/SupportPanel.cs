// STAND-IN: the support panel's HTTP API (broker and customers), which can't be had here.
// Listens on loopback only and plays the customer's computer's side of the broker.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace MeshAssistant
{
    public class BrokerSession
    {
        public string Id;
        public string TargetId;
        public string State;
        public string DirectToken;
        public string Ticket;
    }

    public class SupportPanel
    {
        private readonly object sync = new object();
        private readonly HttpListener listener = new HttpListener();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly List<Dictionary<string, object>> customers;
        private readonly Dictionary<string, BrokerSession> sessions = new Dictionary<string, BrokerSession>();
        private readonly string ownId;
        private readonly int relayPort;
        private int nextComputer = 100;

        /// <summary>Raised when a session waits for the customer's answer.</summary>
        public event Action<BrokerSession> SessionPending;
        /// <summary>Raised when a session ends, from either side.</summary>
        public event Action<BrokerSession> SessionEnded;

        public SupportPanel(int port, int relayPort, string ownId, string customersFile)
        {
            this.ownId = ownId;
            this.relayPort = relayPort;
            customers = ((object[])json.DeserializeObject(File.ReadAllText(customersFile, Encoding.UTF8)))
                .Cast<Dictionary<string, object>>().ToList();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add("http://localhost:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        public BrokerSession FindSession(Func<BrokerSession, bool> match)
        {
            lock (sync) return sessions.Values.FirstOrDefault(match);
        }

        /// <summary>The customer's answer on the consent screen, or the end of the session.</summary>
        public void SetState(BrokerSession session, string state)
        {
            lock (sync) { if (session.State == "ENDED") return; session.State = state; }
            if (state == "ENDED" && SessionEnded != null) SessionEnded(session);
        }

        private void Handle(HttpListenerContext context)
        {
            int status = 200;
            object body;
            try
            {
                string path = context.Request.Url.AbsolutePath.TrimEnd('/');
                string method = context.Request.HttpMethod;
                Dictionary<string, object> request = new Dictionary<string, object>();
                if (method == "POST")
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        request = json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()) ?? request;

                if (path == "/api/broker")
                    body = Broker(context.Request.QueryString["action"], context.Request.QueryString["sessionId"], request, out status);
                else if (path.StartsWith("/api/customers"))
                    body = Customers(path.Substring("/api/customers".Length).Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries), method, request, out status);
                else
                    { status = 404; body = Error("Página não encontrada."); }
            }
            catch (Exception ex)
            {
                status = 400;
                body = Error("Requisição inválida: " + ex.Message);
            }
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(json.Serialize(body));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
            catch (Exception) { }
        }

        private object Broker(string action, string sessionId, Dictionary<string, object> request, out int status)
        {
            status = 200;
            BrokerSession session;
            lock (sync) sessions.TryGetValue(Text(request, "sessionId") ?? sessionId ?? "", out session);
            switch (action)
            {
                case "technician_connect":
                    string target = Text(request, "targetDeviceId") ?? "";
                    if (!IsReachable(target))
                        return Error("Computador " + target + " não encontrado ou offline.");
                    session = new BrokerSession { Id = NewToken(8), TargetId = target, DirectToken = NewToken(16) };
                    session.State = UnattendedAccessManager.TryAuthorizeFromDictionary(request) ? "APPROVED" : "PENDING";
                    lock (sync) sessions[session.Id] = session;
                    if (session.State == "PENDING" && SessionPending != null) SessionPending(session);
                    return Ok(new Dictionary<string, object> { { "sessionId", session.Id }, { "state", session.State }, { "directToken", session.DirectToken } });
                case "session_status":
                    if (session == null) { status = 404; return Error("Sessão não encontrada."); }
                    return Ok(new Dictionary<string, object> { { "state", session.State } });
                case "relay_ticket":
                    if (session == null) { status = 404; return Error("Sessão não encontrada."); }
                    if (session.DirectToken != Text(request, "directToken")) { status = 403; return Error("Token da sessão inválido."); }
                    lock (sync)
                    {
                        if (session.State != "APPROVED" && session.State != "ACTIVE") { status = 409; return Error("A sessão não está autorizada."); }
                        if (session.Ticket == null) session.Ticket = NewToken(24);
                    }
                    return Ok(new Dictionary<string, object> { { "relayUrl", "ws://127.0.0.1:" + relayPort + "/relay/" + session.Id }, { "relayTicket", session.Ticket } });
                case "end":
                    if (session == null) { status = 404; return Error("Sessão não encontrada."); }
                    SetState(session, "ENDED");
                    return Ok(new Dictionary<string, object> { { "state", session.State } });
                default:
                    { status = 400; return Error("Ação desconhecida."); }
            }
        }

        private object Customers(string[] parts, string method, Dictionary<string, object> request, out int status)
        {
            status = 200;
            lock (sync)
            {
                if (parts.Length == 0)
                    return new Dictionary<string, object> { { "success", true }, { "data", customers.Select(c => c.Where(kv => kv.Key != "computers").ToDictionary(kv => kv.Key, kv => kv.Value)).ToArray() } };
                var customer = customers.FirstOrDefault(c => (string)c["id"] == parts[0]);
                if (customer == null) { status = 404; return Error("Cliente não encontrado."); }
                var computers = (object[])customer["computers"];
                if (parts.Length == 1 && method == "GET") return Ok(customer);
                if (parts.Length == 2 && parts[1] == "computers" && method == "POST")
                {
                    var computer = new Dictionary<string, object>
                    {
                        { "id", "m" + (nextComputer++) },
                        { "label", Text(request, "label") ?? "" },
                        { "hostname", Text(request, "hostname") ?? "" },
                        { "osFamily", Text(request, "osFamily") ?? "" },
                        { "osVersion", Text(request, "osVersion") ?? "" }
                    };
                    customer["computers"] = computers.Concat(new object[] { computer }).ToArray();
                    return Ok(computer);
                }
                { status = 404; return Error("Rota não encontrada."); }
            }
        }

        /// <summary>This computer's own ID, or a computer of the customer data, by sanitized hostname or id.</summary>
        private bool IsReachable(string target)
        {
            string clean = RecentConnectionsManager.SanitizeId(target);
            if (clean.Length == 0) return false;
            if (clean == ownId) return true;
            lock (sync)
                return customers.SelectMany(c => (object[])c["computers"]).Cast<Dictionary<string, object>>()
                    .Any(m => string.Equals(RecentConnectionsManager.SanitizeId(Text(m, "hostname")), clean, StringComparison.OrdinalIgnoreCase)
                           || string.Equals(Text(m, "id"), clean, StringComparison.OrdinalIgnoreCase));
        }

        private static string Text(Dictionary<string, object> d, string key)
        {
            return d.ContainsKey(key) && d[key] != null ? d[key].ToString() : null;
        }

        private static string NewToken(int bytes)
        {
            var data = new byte[bytes];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(data);
            return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
        }

        private static Dictionary<string, object> Ok(object data)
        {
            return new Dictionary<string, object> { { "success", true }, { "data", data } };
        }

        private static Dictionary<string, object> Error(string message)
        {
            return new Dictionary<string, object> { { "success", false }, { "error", new Dictionary<string, object> { { "message", message } } } };
        }
    }
}
