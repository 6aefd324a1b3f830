// STAND-IN: starts the support panel's API, the relay and the customer's computer that this
// project can't reach here, all on 127.0.0.1. Commands typed at its console answer as the customer.
using System;
using System.IO;
using System.Windows.Forms;

namespace MeshAssistant
{
    public static class StandInProgram
    {
        [STAThread]
        public static int Main(string[] args)
        {
            string ownId = "123456789";
            int port = 3100, relayPort = 3101;
            bool settings = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--id" && i + 1 < args.Length) ownId = RecentConnectionsManager.SanitizeId(args[++i]);
                else if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
                else if (args[i] == "--relay-port" && i + 1 < args.Length) relayPort = int.Parse(args[++i]);
                else if (args[i] == "--settings") settings = true;
                else { Console.WriteLine("uso: RenveLiaStandIn.exe [--id 123456789] [--port 3100] [--relay-port 3101] [--settings]"); return 2; }
            }

            if (settings)
            {
                // The customer's computer's own settings dialog; the broker checks the password it stores.
                Application.EnableVisualStyles();
                Application.Run(new SettingsForm());
            }

            var panel = new SupportPanel(port, relayPort, ownId, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "customers.json"));
            panel.SessionPending += s => Console.WriteLine("Pedido de acesso à sessão " + s.Id + " (" + s.TargetId + "). Aceitar? s = sim, n = não");
            var computer = new CustomerComputer(Environment.MachineName + " (ID " + ownId + ")");
            panel.SessionEnded += s => { Console.WriteLine("Sessão " + s.Id + " encerrada."); computer.EndSession(s); };
            panel.Start();
            new Relay(relayPort, panel, computer).Start();
            // This user's viewer uses a panel on port 3100 only while its setting says so.
            LanbetraSettings.LocalPanelEnabled = true;
            Console.WriteLine("Painel de suporte (stand-in) em http://localhost:" + port + "/, relay em ws://127.0.0.1:" + relayPort + "/ — ID deste computador: " + ownId);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string command = line.Trim().ToLowerInvariant();
                if (command == "s" || command == "n")
                {
                    BrokerSession pending = panel.FindSession(x => x.State == "PENDING");
                    if (pending == null) { Console.WriteLine("Nenhum pedido aguardando resposta."); continue; }
                    panel.SetState(pending, command == "s" ? "APPROVED" : "REJECTED");
                    Console.WriteLine(command == "s" ? "Acesso aceito." : "Acesso recusado.");
                }
                else if (command == "d")
                {
                    computer.DropLinks();
                    Console.WriteLine("Link do relay derrubado.");
                }
                else if (command == "e")
                {
                    BrokerSession linked = computer.LinkedSession();
                    if (linked == null) Console.WriteLine("Nenhuma sessão em andamento.");
                    else panel.SetState(linked, "ENDED");
                }
                else if (command == "q") break;
                else if (command.Length > 0) Console.WriteLine("Comandos: s aceita, n recusa, d derruba o link, e encerra a sessão, q sai.");
            }
            // Without a console (stdin closed) the stand-in keeps serving until it is stopped.
            if (line == null) System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            return 0;
        }
    }
}
