/*
 * One JSON line exchanged with the connectivity center: coin names, a peer list, a port and the
 * sender's node id.
 */
using System.Collections.Generic;

namespace CoinPressP2P
{
    public class GethPeerList
    {
        public string CoinName { get; set; }
        public string CoinAbbr { get; set; }
        public List<GethPeers> Peers { get; set; }
        public int Port { get; set; }
        public string FromENode { get; set; }
    }
}
