using MyCoinServer.Coins;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

namespace MyCoinServer.Tests
{
    // Starts coins as Program.Main does, with the geth stand-in from stubs/geth/bin on PATH.
    static class Node
    {
        [ModuleInitializer]
        internal static void PutGethOnPath()
        {
            // Four levels up from the test output folder (framework, configuration, bin and tests)
            // reaches the repository root.
            string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/geth/bin"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public static Coin Start(string abbr, bool isDesktop = false)
        {
            // Cleared first, so each start writes a new genesis and data folder rather than
            // reusing those of an earlier run.
            File.Delete(abbr + ".json");
            string dataDirectory = isDesktop ? abbr : abbr + "-DedicatedServer";
            if (Directory.Exists(dataDirectory))
                Directory.Delete(dataDirectory, true);
            var coin = new Coin
            {
                coinName = abbr,
                coinAbbr = abbr,
                portNumber = 3906,
                coinNumber = CoinUtils.calculateNetworkID(abbr),
                coinDiff = 400,
                cacheSize = 128,
                rpcPort = 3907
            };
            Assert.True(coin.StartEth(isDesktop).GetAwaiter().GetResult());
            return coin;
        }

        // Asks the node until its answer holds the text, for calls that finish in the background.
        public static bool Answers(Coin coin, string command, string text)
        {
            // Asks at most 40 times, 500 ms apart, about 20 seconds in all; one final ask then
            // decides the result.
            for (int i = 0; i < 40 && !coin.Talk(command).Contains(text); i++)
                Thread.Sleep(500);
            return coin.Talk(command).Contains(text);
        }
    }
}
