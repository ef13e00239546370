/*
 * Derives a numeric network id from a coin's text, and loads or saves the server settings in
 * ServerConfig.json in the working directory.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace MyCoinServer.Coins
{
    class CoinUtils
    {
        public static int calculateNetworkID(String input)
        {
            string hash;
            using (MD5 md5 = MD5.Create())
            {
                hash = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(input)))
                    .Replace("-", String.Empty);
            }
            // Only the decimal digits of the hex digest remain, so "3F0A9C" would become "309";
            // the same input always gives the same id, and the remainder modulo int.MaxValue keeps
            // it between 0 and int.MaxValue - 1.
            hash = Regex.Replace(hash, @"[^0-9.]", "");
            return (int)(BigInteger.Parse(hash) % int.MaxValue);
        }

        public static ConfigFile LoadConfig(){
            try
            {
                System.IO.StreamReader file = new System.IO.StreamReader("ServerConfig.json");
                string stringConfig = file.ReadToEnd();
                file.Close();
                // A file holding null deserializes to null, so defaults are used instead.
                ConfigFile config = JsonConvert.DeserializeObject<ConfigFile>(stringConfig) ?? new ConfigFile();
                return config;
            }
            catch (System.IO.FileNotFoundException)
            {
                // Only a missing file is handled here, by writing the defaults to disk and
                // returning them; other read or parse errors propagate.
                var myConfig = new ConfigFile();
                SaveConfig(myConfig);
                return myConfig;
            }
        }

        public static bool SaveConfig(ConfigFile c)
        {
            try
            {
                System.IO.StreamWriter file = new System.IO.StreamWriter("ServerConfig.json");
                string stringConfig = JsonConvert.SerializeObject(c);
                file.Write(stringConfig);
                file.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
