/*
 * Lists the key files in a coin's keystore folder, which lies under ETHPATH joined with the coin
 * name.
 */
using MyCoinServer.Coins;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace MyCoinServer
{
    public class EthAccounts
    {
        public string keystore;

        public EthAccounts(string coinName)
        {
            keystore = Path.Combine(Variables.ETHPATH + coinName, "keystore");
        }

        public string[] ListAccounts()
        {
            
            // Directory.GetFiles throws when the keystore folder does not exist.
            return Directory.GetFiles(keystore);
        }

    }
}
