/*
 * Runs one local geth node for a coin as a child process and drives it through its console.
 * StartEth writes the genesis file and initializes the chain when needed, starts the process and
 * waits for its welcome line. Talk and TalkAsync then send one console command at a time and
 * collect the reply from the shared output buffer, which the process output handler fills. A timer
 * started in the constructor calls UpdateCoin every five seconds to read the latest block, learn
 * the node's enode and swap peer lists with the P2P service on port 3908, and StopEth ends the
 * process and resets the state so it can start again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.IO;
using CoinPressP2P;
using MyCoinServer.Ethereum;
using Newtonsoft.Json;

namespace MyCoinServer
{
    public class Coin
    {
        Process cmd = new Process();
        Random rnd = new Random();
        /// <summary>
        /// Reply text gathered by the output handler; Talk clears it before each command and then
        /// polls it for the answer.
        /// </summary>
        private string output;
        private readonly object talkLock = new object();

        /// <summary>
        /// Is_Talking is the one-command gate taken by StartTalking and also held for the whole of
        /// StartEth; ethStopping blocks updates and restarts while StopEth runs.
        /// </summary>
        public bool Is_Talking, IsConnected, ethStopping, writeToDB;

        public string additionalArguments, coinName, coinAbbr, enode, NodeID = "";
        public string guid;
        public string hostName;
        public string dataDirectory;

        public decimal coinNumber;
        /// <summary>
        /// Genesis difficulty; InitializeCoin also derives the pre-allocated balance from it.
        /// </summary>
        public decimal coinDiff = 400;
        public decimal blockTimeStamp;
        public decimal walletTimeStamp = 1;

        public int cacheSize = 16;
        public int rpcPort = 5932; //default RCP port.
        public Int32 portNumber;

        public List<Peer> peers = new List<Peer>();
        public MyTCPClient tcpclient = new MyTCPClient();

        private const int REFRESH_TIMER = 5000;

        public Coin()
        {
            // The timer runs from construction, but UpdateCoin returns early until the node is
            // connected.
            StartRefreshTimer(REFRESH_TIMER);
        }
        public async void AddPeers(List<Peer> list)
        {
            foreach (var peer in list)
            {
                await TalkAsync(string.Format("admin.addPeer({0})\n",
                        JsonConvert.ToString(string.Format("enode://{0}:{1}",
                            peer.attributes.enode,
                            peer.attributes.port))));
            }
        }
        // This is to see what we have.  
        public GethPeerList GethP2P(){
            // admin.peers answers with a JSON array, read here into GethPeers records.
            List <GethPeers> res = JsonConvert.DeserializeObject<List<GethPeers>>(Talk("admin.peers"));
            // UpdateNodeInfo returns id@host, so element 0 is the bare node id sent as FromENode.
            var tmpNodeID = UpdateNodeInfo().Split('@');
            var myEth = new GethPeerList { CoinName = coinName, CoinAbbr = coinAbbr, Peers = res, Port = portNumber, FromENode = tmpNodeID[0]};

            // Sends our peer list to the P2P service on port 3908 and gets another list back; on
            // null, no peers are added.
            var received = tcpclient.Connect(myEth, 3908);
            if(received == null){
                return received;
            }
            // Add those peers to us.
            foreach(var peer in received.Peers){
                Talk("admin.addPeer(" + JsonConvert.ToString(peer.enode) + ")");
            }
            
            return received;
        }

        public PostPeers apiPeer()
        {
            PostPeers pp = new PostPeers
            {
                enode = UpdateNodeInfo(),
                port = portNumber
            };
            return pp;
        }

        public decimal sortByTimeStamp()
        {
            if(this.blockTimeStamp == this.walletTimeStamp) //too small to measure?
            {
                this.walletTimeStamp++;
            }
            // The result is the block stamp unless the wallet stamp is more than 200 above it:
            // block 1 and wallet 1 give wallet 2 and Math.Max(1, -198) = 1, while block 500 and
            // wallet 1000 give 800.
            return Math.Max(this.blockTimeStamp, this.walletTimeStamp - 200);
        }
        public async void UpdateCoin()
        {
            // Exceptions are swallowed here, so a failed timer tick is dropped and the next tick
            // tries again.
            try
            {
                // A tick does nothing while a command or start-up holds the node, before it
                // connects, or during StopEth.
                if (Is_Talking || !IsConnected || ethStopping)
                    return;
                await GetLastBlock();

                // NodeID is empty after start and after StopEth, so the enode is read once per
                // run; writeToDB is set only here.
                if (string.IsNullOrEmpty(NodeID))
                {
                    UpdateNodeInfo();
                    writeToDB = true;
                }
                this.GethP2P();
            }
            catch (Exception e) { }
        }

        public String UpdateNodeInfo()
        {
            NodeID = Talk("admin.nodeInfo.enode\n").Replace("[::]", hostName);
            NodeID = NodeID.Replace("\"", "");
            NodeID = NodeID.Replace("enode://", "");
            return NodeID.Split(':')[0] ?? "";
        }

        public string GetDesktopArgs(bool isDesktop = true){
            
            // Desktop mode opens RPC on the loopback address only, with the listed APIs.
            if(isDesktop)
                return " --rpc --rpcaddr \"127.0.0.1\" --rpcapi \"db, eth, net, web3, miner, personal\" ";
            else{
                // This default is set before StartEth's own fallback to coinAbbr, so that fallback
                // applies only in desktop mode.
                if (string.IsNullOrEmpty(dataDirectory))
                    dataDirectory = coinAbbr + "-DedicatedServer";
                return $" --rpcport {rpcPort} ";
            }
        }
        public async Task<bool> StartEth(bool isDesktop = true)
        {
            var strArgs = GetDesktopArgs(isDesktop);

            // Refuses when the node is busy, already running, stopping, or has no port configured.
            if (Is_Talking || IsConnected || portNumber == 0 || ethStopping)
            {
                Console.WriteLine("Can't start ethereum.");
                return false;
            }

            if (string.IsNullOrEmpty(this.dataDirectory))
                this.dataDirectory = this.coinAbbr;

            // Holding the gate during start-up keeps Talk and UpdateCoin away until the welcome
            // line arrives.
            Is_Talking = true;
            Console.WriteLine("Starting " + coinName + " on port: " + portNumber);

            cmd = new Process();
            // Runs first so the genesis file and the chain directory exist before the console
            // process is started.
            InitializeCoin();

            cmd.StartInfo.FileName = "geth";
            // The network id is formatted with the invariant culture so the argument text does not
            // depend on the machine's locale.
            cmd.StartInfo.Arguments = "console --datadir " + dataDirectory +
                " --port \"" + portNumber + "\"" +
                " --nodiscover --networkid " + coinNumber.ToString(NumberFormatInfo.InvariantInfo) +
                strArgs +
                "--cache=" + cacheSize + " " +
                "init " + coinAbbr + ".json";

            cmd.StartInfo.RedirectStandardInput = true;
            cmd.StartInfo.RedirectStandardOutput = true;
            cmd.StartInfo.CreateNoWindow = true;
            cmd.StartInfo.UseShellExecute = false;
            cmd.EnableRaisingEvents = true;

            cmd.OutputDataReceived +=
                new DataReceivedEventHandler((sender, e) =>
                {
                    if (e.Data != null)
                    {
                        // Runs on a background thread for each output line: the welcome line marks
                        // the node as connected, and lines containing '>' are kept out of the
                        // reply buffer.
                        string data = e.Data.Replace("Geth", coinAbbr);
                        if (data.Contains("Welcome to"))
                        {
                            IsConnected = true;
                            Console.WriteLine("Successfully connected to Ethereum");
                        }
                        if (!data.Contains(">"))
                            output = output + data;
                    }
                });

            cmd.Exited += new EventHandler(cmd_Exited);

            cmd.Start();
            cmd.BeginOutputReadLine();

            int retryCount = 0;
            // Polls every 100 ms; after 200 tries, about 20 seconds, the process is killed and the
            // start is reported as failed.
            while (!IsConnected)
            {
                retryCount++;
                await Task.Delay(100);

                if (retryCount > 200)
                {
                    Console.WriteLine("Waiting on confirmation of coin start for " + coinName + " on port " + portNumber + " please check that nothing else is running on the same port.");
                    try
                    {
                        cmd.Kill();
                        await Task.Delay(REFRESH_TIMER);
                    }
                    catch { }
                    Is_Talking = false;
                    IsConnected = false;
                    return false;
                }
            }
            Is_Talking = false;
            IsConnected = true;
            output = "";
            return true;
        }

        public async void StopEth()
        {
            // A stop is also ignored while a command runs or before the node has connected.
            if (ethStopping)
                return;
            if (Is_Talking || !IsConnected)
                return;

            ethStopping = true;
            Console.WriteLine("Stopping " + coinName + " on port: " + portNumber);
            // Asks the console to exit, then kills the process after one second; the kill error is
            // ignored when the process has already ended.
            cmd.StandardInput.WriteLine("exit");
            await Task.Delay(1000);
            try
            { cmd.Kill(); }
            catch { }
            await Task.Delay(REFRESH_TIMER);
            // Clearing NodeID makes UpdateCoin read the enode again after a restart.
            NodeID = "";
            Is_Talking = false;
            output = "";
            ethStopping = false;
            IsConnected = false;
        }

        public string Talk(string Command)
        {
            while (!StartTalking())
                Thread.Sleep(100);
            output = "";
            cmd.StandardInput.WriteLine(Command);
            // The thread sleeps between checks, so this blocks its caller until the output handler
            // has filled the buffer.
            while (output.Replace("\"", "").Length < 2) // No Result comes back as ""
                Thread.Sleep(100);
            Is_Talking = false;
            return output;
        }

        // Takes the node for one command, in one step, so that no two commands run at once.
        private bool StartTalking()
        {
            lock (talkLock)
            {
                if (Is_Talking || !IsConnected)
                    return false;
                Is_Talking = true;
                return true;
            }
        }

        public async Task<string> TalkAsync(string Command)
        {
            while (!StartTalking())
                await Task.Delay(100);
            output = "";
            // Unlike Talk, a failed write to standard input is caught and logged here instead of
            // thrown.
            try { cmd.StandardInput.WriteLine(Command); }
            catch { Console.WriteLine("Can't write to STIN"); }
            while (output.Replace("\"", "").Length < 2) // No Result comes back as ""
                await Task.Delay(100);
            Is_Talking = false;
            return output;
        }

        public async Task<Object> GetLastBlock()
        {
            try
            {
                // The JSON reply is read as Ethblock and only its timestamp is kept; any failure,
                // including a reply that is not JSON, returns null.
                var res = await TalkAsync("eth.getBlock(\"latest\")\n");
                var block = JsonConvert.DeserializeObject<Ethblock>(res);
                this.blockTimeStamp = block.timestamp;
                return block;
            }
            catch { return null; }

        }

        void cmd_Exited(object sender, EventArgs e)
        {
        }

        public bool InitializeCoin()
        {
            bool genesisSaved, chainInitialized;

            // The genesis file is looked for under ETHPATH, while the geth arguments name it
            // relative to the working directory.
            genesisSaved = System.IO.File.Exists(Variables.ETHPATH + coinAbbr + ".json");
            chainInitialized = System.IO.Directory.Exists(dataDirectory);

            string GENESIS_JSON = Variables.GENESIS_JSON;
            // Fills the template's chain id and difficulty; PREALLOC is filled below.
            GENESIS_JSON = GENESIS_JSON.Replace("CHAIN_ID", coinNumber.ToString())
                                                      .Replace("DIFFICULTY", coinDiff.ToString());
            //Difficulty to pre-allocate: Sqrt(2^34/Difficulty) * 20 + 200000
            double alloc = (Math.Sqrt(Math.Pow(2, 34) / Convert.ToDouble(coinDiff)) * 20) + 200000;
            // Worked example for difficulty 400: 2^34 / 400 = 42949672.96, its square root is
            // 6553.6, times 20 is 131072, plus 200000 is 331072, and scaling by 10^18 gives about
            // 3.31072e23, which F0 prints as a whole number.
            alloc *= 1000000000000000000;



            GENESIS_JSON = GENESIS_JSON.Replace("PREALLOC", alloc.ToString("F0"));

            // Determine if we should write the file.
            if (genesisSaved == false || chainInitialized == false)
            {
                Console.WriteLine("Generating new chain on disk");
                // Either the genesis file or the chain directory being absent is enough to rewrite
                // the genesis file and run init again.
                System.IO.File.WriteAllText(Variables.ETHPATH + coinAbbr + ".json", GENESIS_JSON);
                Process cmdInit = new Process();

                cmdInit.StartInfo.FileName = "geth";

                cmdInit.StartInfo.RedirectStandardInput = true;
                cmdInit.StartInfo.RedirectStandardOutput = true;
                cmdInit.StartInfo.CreateNoWindow = true;
                cmdInit.StartInfo.UseShellExecute = false;
                cmdInit.StartInfo.Arguments = " --datadir " + dataDirectory + " init " + coinAbbr + ".json";

                cmdInit.Start();
                // WaitForExit makes init finish before StartEth launches the console on the same
                // directory.
                cmdInit.StandardInput.Flush();
                cmdInit.StandardInput.Close();
                cmdInit.WaitForExit();
                cmdInit.Close();
                return true;
            }
            else
                return false;


        }

        private void OnRefresh(Object source, ElapsedEventArgs e)
        {
            UpdateCoin();
        }

        /// <summary>
        /// The timer is held only by this local variable and raises OnRefresh every interval
        /// milliseconds on a thread-pool thread.
        /// </summary>
        private void StartRefreshTimer(int interval = REFRESH_TIMER)
        {
            System.Timers.Timer refreshTimer = new System.Timers.Timer();
            refreshTimer.Elapsed += new ElapsedEventHandler(OnRefresh);
            refreshTimer.Interval = interval;
            refreshTimer.Enabled = true;
        }
    }
}
