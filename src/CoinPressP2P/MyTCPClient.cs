using Newtonsoft.Json;
using System.IO;
using System.Net.Sockets;

namespace CoinPressP2P
{
    public class MyTCPClient
    {
        // Checks in with the connectivity center on this machine and returns the peers it knows, or null.
        public GethPeerList Connect(GethPeerList list, int port)
        {
            try
            {
                using (TcpClient client = new TcpClient("127.0.0.1", port))
                {
                    NetworkStream stream = client.GetStream();
                    StreamWriter writer = new StreamWriter(stream) { AutoFlush = true };
                    writer.WriteLine(JsonConvert.SerializeObject(list));
                    return JsonConvert.DeserializeObject<GethPeerList>(new StreamReader(stream).ReadLine());
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
