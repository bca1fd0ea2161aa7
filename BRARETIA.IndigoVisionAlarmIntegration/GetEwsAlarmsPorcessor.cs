/*
 * Polls EWS for alarms until cancelled: one AlarmItemReader is built from the configured endpoint,
 * priority range and credentials, and each second its active alarms go to GetEwsAlarmsBase to be
 * sent to the alarm server.
 */
namespace BRARETIA.IndigoVisionAlarmIntegration
{
    using Mongoose.Common;
    using Mongoose.Common.Attributes;
    using Mongoose.Process.Ews;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// EWS Alarm Processor.
    /// </summary>
    [ConfigurationDefaults("EWS Alarms Processor", "Reads the alarms from Struxureware and sends events to Indigo Vision System.")]
    public class GetEwsAlarmsPorcessor : GetEwsAlarmsBase
    {
        /// <summary>
        /// Executes the subclass of EWS processor.
        /// </summary>
        /// <returns>List of Prompt.</returns>
        protected override IEnumerable<Prompt> Execute_Subclass()
        {
            // The reader is built once and reused on every poll, so the settings are read only at
            // this point.
            var alarmItemReader = new AlarmItemReader
            {
                Address = EwsServerEndpointAddress,
                PriorityFrom = AlarmPriorityFrom,
                PriorityTo = AlarmPriorityTo,
                UserName = EwsUserName,
                Password = EwsPassword
            };
            // Cancellation is checked only between passes, so a stop takes effect after the
            // current read and up to one second of sleep.
            while (!IsCancellationRequested)
            {
                ReadEwsAlarms(alarmItemReader);
                Thread.Sleep(1000);
            }
            return new List<Prompt>();
        }
    }
}
