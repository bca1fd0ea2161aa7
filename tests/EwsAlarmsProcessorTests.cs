/*
 * Checks that the processor turns an alarm list served by a local EwsServer into IndigoVision
 * events. A temporary JSON file feeds the server. The processor comes from Host and runs for a
 * fixed time while its console output is captured. The test then asserts on the events and error
 * lines in that output.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Example;
using Servers;
using Xunit;

namespace Tests
{
    public class EwsAlarmsProcessorTests
    {
        [Fact]
        public void SendsOneEventForEachActiveDetectorAlarmInRange()
        {
            string alarmsFile = Path.GetTempFileName();
            // Detector 12 is the only alarm that is active with priority 1 to 5. Detector 13 is
            // not active, 14 has priority 7, and 15's message has text after its number.
            File.WriteAllText(alarmsFile, """
                [
                  { "Message": "Detector 12", "State": "Active", "Priority": 2, "TimeStampTransition": "2026-12-01T08:00:00" },
                  { "Message": "Detector 13", "State": "Acknowledged", "Priority": 2, "TimeStampTransition": "2026-12-01T08:01:00" },
                  { "Message": "Detector 14", "State": "Active", "Priority": 7, "TimeStampTransition": "2026-12-01T08:02:00" },
                  { "Message": "Detector 15 zone", "State": "Active", "Priority": 3, "TimeStampTransition": "2026-12-01T08:03:00" }
                ]
                """);
            // Binding port 0 lets the system pick a free port, and stopping the listener leaves
            // that port for the server.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (new EwsServer(port, alarmsFile, "admin", "secret"))
            {
                var processor = Host.Create("GetEwsAlarmsPorcessor", new[]
                {
                    $"EwsServerEndpointAddress=http://127.0.0.1:{port}/EcoStruxure/DataExchange", "EwsPassword=secret",
                    "AlarmServerIpAddress=127.0.0.1", "LocalIpAddress=127.0.0.1", "AlarmPriorityFrom=1", "AlarmPriorityTo=5"
                });

                // Runs the processor for 2500 ms and returns all it wrote to standard output.
                string output = HostRun.Capture(processor, 2500);

                Assert.Equal(new[] { 12 }, HostRun.Events(output));
                // Detector 15 yields no event, only an error naming the text that failed to parse.
                Assert.Contains("ERROR [Processor] The input string '15 zone'", output);
            }
            File.Delete(alarmsFile);
        }
    }
}
