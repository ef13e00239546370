/*
 * Shape of the JSON block that Coin.GetLastBlock reads from eth.getBlock("latest"); only timestamp
 * is used there.
 */
using System.Collections.Generic;

namespace MyCoinServer.Ethereum
{
    public class Ethblock
    {
        public int number { get; set; }
        public string hash { get; set; }
        public string parentHash { get; set; }
        public string nonce { get; set; }
        public string sha3Uncles { get; set; }
        public string logsBloom { get; set; }
        public string transactionsRoot { get; set; }
        public string stateRoot { get; set; }
        public string miner { get; set; }
        public int difficulty { get; set; }
        public int totalDifficulty { get; set; }
        public int size { get; set; }
        public string extraData { get; set; }
        public int gasLimit { get; set; }
        public int gasUsed { get; set; }
        /// <summary>
        /// Typed as int, so a reply value outside the int range makes deserialization throw, which
        /// GetLastBlock turns into null.
        /// </summary>
        public int timestamp { get; set; }
        public List<string> transactions { get; set; }
        public List<object> uncles { get; set; }
    }
}
