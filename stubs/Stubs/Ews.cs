// Stand-in for the SmartConnector EWS alarm reader and the EWS alarm states: asks an EWS server over
// HTTP for its alarm list.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ews.Common;
using Mongoose.Common;
using SxL.Common;

namespace Ews.Common
{
    /// <summary>
    /// States of an EWS alarm.
    /// </summary>
    public enum EwsAlarmStateEnum
    {
        Active,
        Acknowledged,
        Reset,
        Disabled
    }
}

namespace Mongoose.Process.Ews
{
    /// <summary>
    /// One alarm read from the EWS server.
    /// </summary>
    public class AlarmResultItem
    {
        public string Message { get; set; }

        public EwsAlarmStateEnum State { get; set; }

        public int Priority { get; set; }

        public DateTime TimeStampTransition { get; set; }
    }

    /// <summary>
    /// The alarms one read returned.
    /// </summary>
    public class AlarmReadResult
    {
        public List<AlarmResultItem> DataRead { get; set; } = new List<AlarmResultItem>();
    }

    /// <summary>
    /// Reads the alarms in a priority range that changed since its last read.
    /// </summary>
    public class AlarmItemReader
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };

        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        private DateTime _newestTransition = DateTime.MinValue;

        public string Address { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public int PriorityFrom { get; set; }

        public int PriorityTo { get; set; }

        /// <summary>
        /// Returns the alarms in range whose transition is newer than any returned before; a failed
        /// request gives none.
        /// </summary>
        public AlarmReadResult ReadData()
        {
            var result = new AlarmReadResult();
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, Address);
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(UserName + ":" + Password)));
                HttpResponseMessage response = Client.Send(request);
                response.EnsureSuccessStatusCode();
                var alarms = JsonSerializer.Deserialize<List<AlarmResultItem>>(response.Content.ReadAsStream(), JsonOptions);
                result.DataRead = alarms.Where(alarm => alarm.Priority >= PriorityFrom && alarm.Priority <= PriorityTo && alarm.TimeStampTransition > _newestTransition).ToList();
                if (result.DataRead.Count != 0)
                {
                    _newestTransition = result.DataRead.Max(alarm => alarm.TimeStampTransition);
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(LogCategory.Processor, "EWS read failed: " + exception.Message);
            }
            return result;
        }
    }
}
