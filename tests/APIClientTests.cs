/*
 * Tests APIClient and CoinUtils.LoadConfig against files in the test's working folder. The first
 * test serves one coin from an HttpListener on the configured API address, then checks the cached
 * fallback once nothing listens. The other tests move or rewrite response.json and
 * ServerConfig.json and put them back in finally blocks.
 */
using MyCoinServer.Coins;
using Newtonsoft.Json;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace MyCoinServer.Tests
{
    public class APIClientTests
    {
        [Fact]
        public void RunAsyncReturnsTheServedCoinAndFallsBackOnTheCache()
        {
            using (var server = new HttpListener())
            {
                server.Prefixes.Add(CoinUtils.LoadConfig().APIAddress);
                server.Start();
                // The listener is already started, so the request from RunAsync waits in its queue
                // until GetContextAsync picks it up.
                Task<APICoin> run = APIClient.RunAsync();
                Task<HttpListenerContext> request = server.GetContextAsync();
                Assert.True(request.Wait(10000));
                request.Result.Response.OutputStream.Write(Encoding.UTF8.GetBytes(
                    "{\"data\":{\"type\":\"coins\",\"attributes\":{\"id\":\"1\",\"name\":\"Served\",\"abbreviation\":\"SRV\",\"difficulty\":500,\"peers\":[]}}}"));
                request.Result.Response.Close();

                Assert.Equal("Served", run.Result.name);
                // LoadFile giving the same name shows that RunAsync wrote the served coin to the
                // file cache.
                Assert.Equal("Served", APIClient.LoadFile().name);
            }
            // With the listener disposed the request fails, and RunAsync hands back the baseCoin
            // object itself, not a copy.
            Assert.Same(APIClient.baseCoin, APIClient.RunAsync().Result);
        }

        [Fact]
        public void APIClientStartsWithNoCachedCoin()
        {
            File.Move("response.json", "response.saved", true);
            try
            {
                // Rerunning the static constructor while response.json is moved away shows that
                // baseCoin starts null when there is no cache file.
                typeof(APIClient).TypeInitializer.Invoke(null, null);
                Assert.Null(APIClient.baseCoin);
            }
            finally
            {
                File.Move("response.saved", "response.json", true);
                // Run again once the file is back, so later tests see baseCoin loaded from it.
                typeof(APIClient).TypeInitializer.Invoke(null, null);
            }
        }

        [Fact]
        public void LoadConfigWritesTheDefaultsWhenMissingAndReadsTheFile()
        {
            string shipped = File.ReadAllText("ServerConfig.json");
            try
            {
                File.Delete("ServerConfig.json");
                Assert.Equal("https://api.example/api/coins/", CoinUtils.LoadConfig().APIAddress);
                Assert.Contains("https://api.example/api/coins/", File.ReadAllText("ServerConfig.json"));

                File.WriteAllText("ServerConfig.json", "{\"Port\":4000}");
                Assert.Equal(4000, CoinUtils.LoadConfig().Port);

                // Malformed JSON must throw and leave the file as it was, rather than have it
                // overwritten with defaults.
                File.WriteAllText("ServerConfig.json", "{\"Port\":4000,");
                Assert.ThrowsAny<JsonException>(() => CoinUtils.LoadConfig());
                Assert.Equal("{\"Port\":4000,", File.ReadAllText("ServerConfig.json"));
            }
            finally
            {
                File.WriteAllText("ServerConfig.json", shipped);
            }
        }
    }
}
