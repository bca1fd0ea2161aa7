// Stand-in for the IndigoVision binding: the alarm server is a device, so an event is written to
// standard output instead of being sent.
using System;
using System.Net;

namespace sikLib2
{
    /// <summary>
    /// Raises events on an IndigoVision alarm server.
    /// </summary>
    public class IvBind2
    {
        /// <summary>
        /// Raises the event of one detector; a malformed address throws, as a send would.
        /// </summary>
        public void SendEvent(string alarmServerIp, ushort detectorId, string localIp, DateTime time)
        {
            IPAddress server = IPAddress.Parse(alarmServerIp);
            IPAddress local = IPAddress.Parse(localIp);
            Console.WriteLine($"IndigoVision event: detector {detectorId} on alarm server {server} from {local} at {time:O}");
        }
    }
}
