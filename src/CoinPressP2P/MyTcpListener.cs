/*
 * Runs a connectivity center on a background thread. Each connection sends one GethPeerList line
 * and gets one line back with the peers for that coin abbreviation. The answer draws on two tables
 * keyed by abbreviation: peers pushed in by UpdatePeers, and enodes of callers that checked in
 * earlier. Both tables are touched only under the lock on callers, and connections are served one
 * at a time in accept order.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CoinPressP2P
{
    // The connectivity center: nodes check in with their GethPeerList and get back the peers known for their coin.
    public class MyTcpListener
    {
        private TcpListener server;
        /// <summary>
        /// Peer lists set by UpdatePeers; a later call for the same abbreviation replaces the whole
        /// list.
        /// </summary>
        private Dictionary<string, List<GethPeers>> nodePeers = new Dictionary<string, List<GethPeers>>();
        /// <summary>
        /// Enodes built from earlier callers' ids, remote addresses and ports; entries are added
        /// here and never removed.
        /// </summary>
        private Dictionary<string, List<GethPeers>> callers = new Dictionary<string, List<GethPeers>>();

        public MyTcpListener(int port, string ip)
        {
            server = new TcpListener(IPAddress.Parse(ip), port);
            server.Start();
            // The thread is a background thread, so it does not keep the process alive, and the
            // constructor returns as soon as the listener is started.
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void UpdatePeers(GethPeerList list)
        {
            lock (callers)
                nodePeers[list.CoinAbbr] = list.Peers;
        }

        private void Listen()
        {
            while (true)
            {
                using (TcpClient client = server.AcceptTcpClient())
                {
                    // Any failure while reading or answering is swallowed here, so a bad client
                    // ends only its own connection and the accept loop goes on.
                    try
                    {
                        Answer(client);
                    }
                    catch { }
                }
            }
        }

        private void Answer(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            GethPeerList caller = JsonConvert.DeserializeObject<GethPeerList>(new StreamReader(stream).ReadLine());
            // Every enode carrying the caller's id starts with this prefix, so the caller is
            // filtered out of its own answer whatever host it was recorded under.
            string self = "enode://" + caller.FromENode + "@";
            var answer = new GethPeerList { CoinName = caller.CoinName, CoinAbbr = caller.CoinAbbr, Port = caller.Port };
            lock (callers)
            {
                if (!callers.ContainsKey(caller.CoinAbbr))
                    callers[caller.CoinAbbr] = new List<GethPeers>();
                List<GethPeers> remembered = callers[caller.CoinAbbr];
                nodePeers.TryGetValue(caller.CoinAbbr, out var known);

                answer.Peers = (known ?? new List<GethPeers>()).Concat(remembered)
                    .Where(p => !p.enode.StartsWith(self)).DistinctBy(p => p.enode).ToList();

                string enode = self + ((IPEndPoint)client.Client.RemoteEndPoint).Address + ":" + caller.Port;
                if (!remembered.Any(p => p.enode == enode))
                    remembered.Add(new GethPeers { enode = enode });
            }
            new StreamWriter(stream) { AutoFlush = true }.WriteLine(JsonConvert.SerializeObject(answer));
        }
    }
}
