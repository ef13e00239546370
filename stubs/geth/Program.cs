// Stand-in for geth, the Ethereum node that Coin starts: a plain host program, not a node.
// "--datadir DIR init FILE" keeps the genesis in DIR; "console --datadir DIR --port P ..." answers,
// a line each, the console commands that MyCoinServer sends. Nothing is mined, synced or networked.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace GethStandIn
{
    class Program
    {
        static int Main(string[] args)
        {
            string dataDirectory = Flag(args, "--datadir");
            string genesisFile = Path.Combine(dataDirectory, "genesis.json");
            if (args[0] != "console")
            {
                try
                {
                    string genesisText = File.ReadAllText(Flag(args, "init"));
                    JObject.Parse(genesisText);
                    Directory.CreateDirectory(dataDirectory);
                    File.WriteAllText(genesisFile, genesisText);
                    Console.WriteLine("Successfully wrote genesis state");
                    return 0;
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Fatal: failed to read genesis file: " + e.Message);
                    return 1;
                }
            }

            string keyFile = Path.Combine(dataDirectory, "nodekey");
            if (!File.Exists(keyFile))
                File.WriteAllText(keyFile, Convert.ToHexString(RandomNumberGenerator.GetBytes(64)).ToLower());
            string nodeId = File.ReadAllText(keyFile);
            string genesis = File.ReadAllText(genesisFile);
            var peers = new List<GethPeer>();

            Console.WriteLine("Welcome to the Geth JavaScript console!");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "exit")
            {
                line = line.Trim();
                Match addPeer = Regex.Match(line, "^admin\\.addPeer\\(\"(.*)\"\\)$");
                if (line == "")
                    continue;
                if (line == "admin.nodeInfo.enode")
                    Console.WriteLine("\"enode://" + nodeId + "@[::]:" + Flag(args, "--port") + "\"");
                else if (addPeer.Success && Regex.IsMatch(addPeer.Groups[1].Value, "^enode://[0-9a-fA-F]{128}@.+:[0-9]+$"))
                {
                    // Real geth's addPeer only schedules a dial, and admin.peers lists connected
                    // peers with full details; here each accepted enode shows up at once, as an
                    // object holding only its enode.
                    peers.RemoveAll(p => p.enode == addPeer.Groups[1].Value);
                    peers.Add(new GethPeer { enode = addPeer.Groups[1].Value });
                    Console.WriteLine("true");
                }
                else if (addPeer.Success)
                    Console.WriteLine("Error: invalid enode: " + addPeer.Groups[1].Value);
                else if (line == "admin.peers")
                    Console.WriteLine(JsonConvert.SerializeObject(peers));
                else if (line == "eth.getBlock(\"latest\")")
                    Console.WriteLine(JsonConvert.SerializeObject(GenesisBlock(genesis)));
                else
                    Console.WriteLine("ReferenceError: " + Regex.Match(line, "[\\w$.]+").Value + " is not defined");
            }
            return 0;
        }

        static string Flag(string[] args, string name)
        {
            return args[Array.IndexOf(args, name) + 1];
        }

        // Block 0 as the genesis file sets it.
        static object GenesisBlock(string genesis)
        {
            JObject json = JObject.Parse(genesis);
            long difficulty = long.Parse((string)json["difficulty"]);
            string empty = "0x" + new string('0', 64);
            return new
            {
                number = 0,
                hash = "0x" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(genesis))).ToLower(),
                parentHash = empty,
                nonce = "0x0000000000000000",
                sha3Uncles = empty,
                logsBloom = "0x",
                transactionsRoot = empty,
                stateRoot = empty,
                miner = "0x" + new string('0', 40),
                difficulty = difficulty,
                totalDifficulty = difficulty,
                size = genesis.Length,
                extraData = "0x",
                gasLimit = long.Parse((string)json["gasLimit"]),
                gasUsed = 0,
                timestamp = 0,
                transactions = new string[0],
                uncles = new object[0]
            };
        }
    }

    class GethPeer
    {
        public string enode { get; set; }
    }
}
