// Starts the stand-in servers on 127.0.0.1 and runs until stopped. Settings as Name=Value:
// EwsPort, EwsFile, EwsUserName, EwsPassword, SqlPort, SqlFile.
using System;
using System.Linq;
using System.Threading;

namespace Servers
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var settings = args.Select(arg => arg.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
            string Setting(string name, string defaultValue) => settings.TryGetValue(name, out string value) ? value : defaultValue;

            int ewsPort = int.Parse(Setting("EwsPort", "8081"));
            using var ews = new EwsServer(ewsPort, Setting("EwsFile", "stubs/Servers/ews-alarms.json"), Setting("EwsUserName", "admin"), Setting("EwsPassword", "Password"));
            Console.WriteLine($"EWS server: http://127.0.0.1:{ewsPort}/EcoStruxure/DataExchange/");
            using var database = new ContinuumDatabaseServer(int.Parse(Setting("SqlPort", "1433")), Setting("SqlFile", "stubs/Servers/continuum.db"));
            Console.WriteLine($"Continuum database: Data Source=127.0.0.1,{database.Port}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
