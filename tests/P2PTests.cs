/*
 * Tests the connectivity center and client over loopback TCP. The assembly attribute turns off
 * test parallelization for the whole test project, so these tests and the node tests run one at a
 * time.
 */
using CoinPressP2P;
using System.Collections.Generic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MyCoinServer.Tests
{
    public class P2PTests
    {
        // A connectivity center of its own, beside the one that Program.Main fires up on 3908.
        static readonly MyTcpListener Center = new MyTcpListener(3918, "127.0.0.1");

        static GethPeerList CheckIn(string abbr, string id, int port)
        {
            return new MyTCPClient().Connect(new GethPeerList { CoinName = "P2P", CoinAbbr = abbr, Peers = new List<GethPeers>(), Port = port, FromENode = id }, 3918);
        }

        [Fact]
        public void CheckInReturnsTheCoinsPeersLessTheCallerAndRemembersIt()
        {
            Center.UpdatePeers(new GethPeerList { CoinName = "P2P", CoinAbbr = "PTP", Port = 3906, Peers = new List<GethPeers>
            {
                new GethPeers { enode = "enode://aa@10.0.0.1:3906" },
                new GethPeers { enode = "enode://bb@10.0.0.2:3906" }
            } });

            var first = CheckIn("PTP", "bb", 4001);
            Assert.Equal(new[] { "enode://aa@10.0.0.1:3906" }, first.Peers.ConvertAll(p => p.enode));

            var second = CheckIn("PTP", "cc", 4002);
            Assert.Contains("enode://bb@127.0.0.1:4001", second.Peers.ConvertAll(p => p.enode));
            // An abbreviation with no pushed peers and no earlier callers gets an empty list, not
            // null.
            Assert.Empty(CheckIn("NONE", "dd", 4003).Peers);
        }

        [Fact]
        public void ConnectReturnsNullWhenNoCenterAnswers()
        {
            // Nothing listens on 3999, so the connection fails and Connect returns null.
            Assert.Null(new MyTCPClient().Connect(new GethPeerList { CoinAbbr = "PTP" }, 3999));
        }
    }
}
