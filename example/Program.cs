/*
 * In server mode the program parses the CMDIP=UNITID arguments into units and registers an
 * ExampleServer for them. In client mode it connects, registers an ExampleClient, looks up each
 * CMDIP both ways, then runs the session calls in a fixed order. The session comes from
 * RegisterClient, so every session call follows it, and UnregisterClient comes before Disconnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Ixvera.IFace.Slami.Example
{
    /// <summary>
    /// Plays the library's callers: "server CMDIP=UNITID ..." serves those units until stopped;
    /// "client HOST CMDIP ..." connects to HOST and runs each of the server's calls once.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Server mode needs at least one pair and client mode needs a host and at least one
            // CMDIP; anything else prints the usage and exits with 2.
            if (args.Length > 1 && args[0] == "server")
            {
                RunServer(args.Skip(1).ToList());
            }
            else if (args.Length > 2 && args[0] == "client")
            {
                RunClient(args[1], args.Skip(2));
            }
            else
            {
                Console.Error.WriteLine("usage: server CMDIP=UNITID ... | client HOST CMDIP ...");
                return 2;
            }
            return 0;
        }

        /// <summary>
        /// Holds the units, state NotConnected and the first one master, and never returns.
        /// </summary>
        private static void RunServer(List<string> cmdNetIpToUnitIds)
        {
            // Split('=', 2) splits only at the first '=', so "a=b=c" gives the id "b=c"; the unit
            // with index 0 becomes master.
            var units = cmdNetIpToUnitIds.Select(arg => arg.Split('=', 2)).Select((pair, index) => new RipUnitInfo
            {
                RipUnitCmdNetIp = pair[0], BmmRipUnitId = pair[1], State = RipUnitState.NotConnected, IsMaster = index == 0,
            });
            SlamiServerConnector.RegisterServer(new ExampleServer(units.ToList()));
            Console.WriteLine("Serving " + cmdNetIpToUnitIds.Count + " units; stop with Ctrl+C");
            // The program's own thread never returns, so the process keeps serving until it is
            // stopped.
            Thread.Sleep(Timeout.Infinite);
        }

        private static void RunClient(string host, IEnumerable<string> cmdNetIps)
        {
            ISlamiServer server = SlamiServerConnector.Connect(host);
            var client = new ExampleClient();
            IServerSession session = server.RegisterClient("example", client);

            var ripUnitIds = new List<string>();
            foreach (string cmdNetIp in cmdNetIps)
            {
                string ripUnitId = server.RipUnitCmdNetIp2BmmRipUnitId(cmdNetIp);
                // Translates the id back again; an unknown CMDIP prints '' -> ''.
                Console.WriteLine(cmdNetIp + " -> '" + ripUnitId + "' -> '" + server.BmmRipUnitId2RipUnitCmdNetIp(ripUnitId) + "'");
                ripUnitIds.Add(ripUnitId);
            }
            Console.WriteLine("StartupWithoutInstallingRipUnits");
            session.StartupWithoutInstallingRipUnits();
            Console.WriteLine("SecureWipeRipUnits");
            // The client itself is the reply handler, so each Done reaches ExampleClient and is
            // printed there.
            session.SecureWipeRipUnits(ripUnitIds, client);
            Console.WriteLine("RemoveRipUnit " + ripUnitIds[0]);
            // Index 0 exists because client mode needs at least one CMDIP, but the id may be ""
            // when that lookup failed.
            session.RemoveRipUnit(ripUnitIds[0]);
            Console.WriteLine("UnregisterClient");
            session.UnregisterClient();
            SlamiServerConnector.Disconnect(server);
            Console.WriteLine("Disconnected");
        }
    }
}
