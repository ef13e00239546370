using MyCoinServer.Coins;
using MyCoinServer.Ethereum;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Threading;
using Xunit;

namespace MyCoinServer.Tests
{
    public class CoinTests
    {
        [Fact]
        public void StartEthInitialisesTheChainAndTalksToTheNode()
        {
            Coin coin = Node.Start("STA");

            JObject genesis = JObject.Parse(File.ReadAllText("STA.json"));
            Assert.Equal(CoinUtils.calculateNetworkID("STA"), (int)genesis["config"]["chainId"]);
            Assert.Equal("400", (string)genesis["difficulty"]);
            Assert.True(File.Exists("STA-DedicatedServer/genesis.json"));
            Assert.StartsWith("\"enode://", coin.Talk("admin.nodeInfo.enode"));
            Assert.Equal(400, JsonConvert.DeserializeObject<Ethblock>(coin.Talk("eth.getBlock(\"latest\")")).difficulty);

            // A desktop coin keeps its data in a folder named by the abbreviation alone, without
            // the -DedicatedServer suffix.
            Coin desktop = Node.Start("DSK", true);
            Assert.True(File.Exists("DSK/genesis.json"));
            Assert.Contains("--rpcaddr \"127.0.0.1\"", desktop.GetDesktopArgs());
        }

        [Fact]
        public void StopEthEndsTheNodeAndTheCoinStartsAgain()
        {
            Coin coin = Node.Start("STP");
            coin.StopEth();
            // Polls up to 100 times at 100 ms, about ten seconds, because the node may still be
            // running when StopEth returns.
            for (int i = 0; i < 100 && coin.IsConnected; i++)
                Thread.Sleep(100);
            Assert.False(coin.IsConnected);
            Assert.True(coin.StartEth(false).GetAwaiter().GetResult());
            Assert.Equal("[]", coin.Talk("admin.peers"));
        }

        [Fact]
        public void ListAccountsListsTheKeystoreFiles()
        {
            Directory.CreateDirectory(Path.Combine("ACC", "keystore"));
            File.WriteAllText(Path.Combine("ACC", "keystore", "key1"), "{}");
            Assert.Equal(new[] { Path.Combine("ACC", "keystore", "key1") }, new EthAccounts("ACC").ListAccounts());
        }

        [Fact]
        public void NetworkIdIsStableAndNonNegative()
        {
            Assert.Equal(CoinUtils.calculateNetworkID("ABC"), CoinUtils.calculateNetworkID("ABC"));
            Assert.NotEqual(CoinUtils.calculateNetworkID("ABC"), CoinUtils.calculateNetworkID("ABD"));
            Assert.InRange(CoinUtils.calculateNetworkID("ABC"), 0, int.MaxValue);
            Assert.InRange(CoinUtils.calculateNetworkID("AARC"), 0, int.MaxValue);
        }
    }
}
