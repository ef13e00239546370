/*
 * Fetches one coin's description from a web API and keeps the last good answer on disk. The static
 * constructor loads the cached copy from response.json into baseCoin and builds the request
 * address from the configured API base plus that coin's id. RunAsync then asks the API, writes any
 * non-null answer back to the cache, and falls back to baseCoin on errors. The other classes are
 * JSON shapes: the coin response arrives wrapped as data.attributes, peers carry an enode and a
 * port, and PostPeers is the body that describes this node.
 */
using MyCoinServer.Coins;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace MyCoinServer
{
    public class APIAuthHeader
    {
        public string token_type { get; set; }
        public int expires_in { get; set; }
        public string access_token { get; set; }
    }

    public class APIClient
    {
        /// <summary>
        /// One client is shared by every call; its base address and Accept header are set once in
        /// the static constructor.
        /// </summary>
        static HttpClient client = new HttpClient();
        public static APICoin baseCoin;

        public static async Task<APICoin> GetCoinAsync(string path)
        {
            HttpResponseMessage response;
            try
            {
                // ResponseHeadersRead lets the call return once the headers arrive; the body is
                // read below only for a success status.
                response = await client.GetAsync(path, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            }
            catch(Exception e) { return baseCoin; };

            if (response.IsSuccessStatusCode)
            {
                var resultData = await response.Content.ReadAsStringAsync();
                // The body is an envelope: data maps to APICoinAttributes and its attributes
                // member maps to APICoin, so only data.attributes is kept.
                var result = JsonConvert.DeserializeObject<APIData>(resultData).coinAttributes.apiCoin;
                return result;
            }
            return baseCoin;
        }

        /// <summary>
        /// Runs before the first use of APIClient, so the config file is read at that moment, and
        /// created with defaults if it is absent. With no cached coin, baseCoin is null and the
        /// address is just the API base, because the null-conditional id concatenates as empty.
        /// </summary>
        static APIClient()
        {            
            baseCoin = LoadFile();
            client.BaseAddress = new Uri(CoinUtils.LoadConfig().APIAddress + baseCoin?.id);
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        }
        public static async Task<APICoin> RunAsync()
        {
            try
            {
                // Passing the full base address as the path requests exactly that coin's URL.
                var result = await GetCoinAsync(client.BaseAddress.ToString()).ConfigureAwait(false);
                // Only non-null answers overwrite response.json, so the cache keeps the last
                // usable coin.
                if (result != null)
                {
                    SaveFile(result);
                    return result;
                }
                return result;
            }
            catch(Exception e){

                return baseCoin;
            }
        }

        /// <summary>
        /// Any read or parse failure, including a missing response.json, gives null rather than an
        /// exception.
        /// </summary>
        public static APICoin LoadFile()
        {
            try
            {
                System.IO.StreamReader file = new System.IO.StreamReader("response.json");
                string stringAPICoin = file.ReadToEnd();
                file.Close();
                APICoin coin = JsonConvert.DeserializeObject<APICoin>(stringAPICoin);
                return coin;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns false instead of throwing when response.json cannot be written.
        /// </summary>
        public static bool SaveFile(APICoin c)
        {
            try
            {
                System.IO.StreamWriter file = new System.IO.StreamWriter("response.json");
                string stringCoin = JsonConvert.SerializeObject(c);
                file.Write(stringCoin);
                file.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }

    }

    public class APICoin
    {
        public string id { get; set; }
        public string name { get; set; }
        public string abbreviation { get; set; }
        public Int64 difficulty { get; set; }
        public object user_id { get; set; }
        public string created_at { get; set; }
        public string updated_at { get; set; }
        public string last_checkin_at { get; set; }
        public List<Peer> peers { get; set; }
    }

    public class APICoinAttributes
    {
        [JsonProperty("attributes")]
        public APICoin apiCoin;
        public List<APICoin> APICoins;
    }
    public class APIData
    {
        [JsonProperty("data")]
        public APICoinAttributes coinAttributes;
    }

    public class PeerAttributes
    {
        [JsonProperty("id")]
        public string id { get; set; }
        public string enode { get; set; }
        public int port { get; set; }
        public string coin_id { get; set; }
        public string created_at { get; set; }
        public string updated_at { get; set; }
    }

    public class Peer
    {
        [JsonProperty("type")]
        public string type { get; set; }
        public PeerAttributes attributes { get; set; }
    }
    public class APICoinListAttributes
    {
        public string id { get; set; }
        public string name { get; set; }
        public string abbreviation { get; set; }
        public long difficulty { get; set; }
        public object user_id { get; set; }
        public string created_at { get; set; }
        public string updated_at { get; set; }
        public string last_checkin_at { get; set; }
    }
    public class APICoinListType
    {
        public string type { get; set; }
        public APICoinListAttributes attributes { get; set; }
    }
    public class APICoinList
    {
        public List<APICoinListType> data { get; set; }
    }

    /// <summary>
    /// Filled by Coin.apiPeer with this node's enode in the form id@host, without a port, plus the
    /// listening port.
    /// </summary>
    public class PostPeers
    {
        public string enode { get; set; }
        public int port { get; set; }
    }
}
