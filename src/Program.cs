/*
 * Starts a coin server: it takes the coin description from the API or the cached copy, loads the
 * local settings, opens the P2P listener on port 3908, starts a dedicated geth node for the coin
 * and adds the API's peers. A timer then pushes the node's peer list to the listener and refreshes
 * the coin data every five seconds. Meanwhile the main thread forwards console lines to the node
 * until the user types exit. Variables holds the genesis template whose placeholders
 * Coin.InitializeCoin fills.
 */
using CoinPressP2P;
using MyCoinServer.Coins;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace MyCoinServer
{
    class UpdateDB
    {
    }

    class Variables
    {
        /// <summary>
        /// Prefix for the genesis and keystore paths; empty means the working directory.
        /// </summary>
        public static string ETHPATH = "";
        /// <summary>
        /// CHAIN_ID, DIFFICULTY and PREALLOC are placeholders replaced in Coin.InitializeCoin.
        /// </summary>
        public static string GENESIS_JSON = "{\r\n" +
                                   "   \"config\": {\r\n" +
                                   "      \"chainId\": CHAIN_ID,\r\n" +
                                   "      \"homesteadBlock\": 0,\r\n" +
                                   "      \"eip155Block\": 0,\r\n" +
                                   "      \"eip158Block\": 0,\r\n" +
                                   "      \"byzantiumBlock\": 0\r\n" +
                                   "   },\r\n" +
                                   "   \"difficulty\": \"DIFFICULTY\",\r\n" +
                                   "   \"gasLimit\": \"2000000\",\r\n" +
                                   "   \"alloc\": {\r\n" +
                                   "      \"A0300A26A534966EeB9Ff33041000887F3d3278e\": { \r\n" +
                                   "          \"balance\": \"PREALLOC\"  \r\n" +
                                   "      }\r\n" +
                                   "   }\r\n" +
                               "}";

        public const int API_REFRESH = 6000;
    }
    class Program
    {
        private const int REFRESH_TIMER = 5000;

        static void Main(string[] args)
        {
            Coin myCoin;
            APICoin api;
            ConfigFile config;
            CoinPressP2P.MyTcpListener p2pServer;

            api = APIClient.RunAsync().GetAwaiter().GetResult(); //Get our API Coin data. from the server.
            config = CoinUtils.LoadConfig(); // Load our server config.
            p2pServer = new CoinPressP2P.MyTcpListener(3908, "127.0.0.1"); //This fires up our Connectivity center...

            myCoin = new Coin
            {
                // Get our ChainID and such from API server.
                coinName = api.name,
                coinAbbr = api.abbreviation,
                portNumber = config.Port,
                coinNumber = CoinUtils.calculateNetworkID(api.abbreviation),
                dataDirectory = config.DataDirectory,
                coinDiff = api.difficulty,
                cacheSize = config.CacheSize,
                rpcPort = config.RPCPort
            };
            // Blocks until the node connects or the start times out; AddPeers returns at its first
            // await, and its commands wait until the node accepts them.
            myCoin.StartEth(false).GetAwaiter().GetResult(); 
            //Start up a geth node.
            myCoin.AddPeers(api.peers.ToList()); //Add peers to the geth node.

            initTimer(REFRESH_TIMER);

            while (true)
            {
                Console.Write(">");
                var cmd = Console.ReadLine();
                if (cmd == null)
                    System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite); // No console (input closed): serve on.
                if (cmd == "exit")
                    break;
                if (cmd.Trim() == "")
                    continue; // The node gives no answer to an empty line.
                // Talk blocks this thread until the node answers.
                Console.WriteLine(myCoin.Talk(cmd));
            }

            // Runs on timer threads, and all errors are swallowed, so a failed tick just waits for
            // the next one.
            void onRefresh(Object source, ElapsedEventArgs e)
            {
                try
                {
                    //Better have a personal node...
                    List<GethPeers> res = JsonConvert.DeserializeObject<List<GethPeers>>(myCoin.Talk("admin.peers"));
                    var myEth = new GethPeerList { CoinName = api.name, CoinAbbr = api.abbreviation, Peers = res, Port = config.Port};
                    p2pServer.UpdatePeers(myEth); //Update the connectivity center...

                    // Reassigning api changes the name and abbreviation sent on the next tick; the
                    // running Coin keeps the settings it was built with.
                    api = APIClient.RunAsync().GetAwaiter().GetResult(); //Get what we should be doing... (in case they changed peers.)
                }
                catch(Exception ee){ }
            }

            void initTimer(int interval)
            {
                System.Timers.Timer refreshTimer = new System.Timers.Timer();
                refreshTimer.Elapsed += new ElapsedEventHandler(onRefresh);
                refreshTimer.Interval = interval;
                refreshTimer.Enabled = true;
            }
            

        }

    }
}
