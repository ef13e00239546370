/*
 * Server settings stored as JSON in ServerConfig.json; the field initializers are the defaults
 * used when that file is absent.
 */
namespace MyCoinServer
{
    public class ConfigFile
    {
        public string AdditionalCommandLineArgs = "--shh";
        public int RPCPort = 3907;
        public int CacheSize = 128;
        public string DataDirectory = "";
        public int Port = 3906;
        public string APIAddress = "https://api.example/api/coins/";
    }
}
