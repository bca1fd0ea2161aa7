namespace BRARETIA.IndigoVisionAlarmIntegration
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using Ews.Common;
    using Mongoose.Common;
    using Mongoose.Common.Attributes;
    using Mongoose.Process.Ews;
    using SxL.Common;
    using sikLib2;
    using Mongoose.Process;

	/// <summary>
	/// EWS base class.
	/// </summary>
	public abstract class GetEwsAlarmsBase : Processor, ILongRunningProcess
    {
        /// <summary>
        /// Gets or sets the EWS server endpoint address.
        /// </summary>
        /// <value>The EWS server endpoint address.</value>
        [Required]
        [DefaultValue("http://203.0.113.10/EcoStruxure/DataExchange")]
        [Tooltip("EWS Server Endpoint Address")]
        public string EwsServerEndpointAddress { get; set; }
        /// <summary>
        /// Gets or sets the name of the user.
        /// </summary>
        /// <value>The name of the user.</value>
        [Required]
        [DefaultValue("admin")]
        [Tooltip("EWS User Name")]
        public string EwsUserName { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>The password.</value>
        [Required]
        [DefaultValue("Password")]
        [EncryptedString]
        [Tooltip("EWS Password")]
        public string EwsPassword { get; set; }

        /// <summary>
        /// Gets or sets the IP address of the alarm server.
        /// </summary>
        /// <value>The IP address of the alarm server.</value>
        [Required]
        [DefaultValue("203.0.113.10")]
        [Tooltip("Indigo Vision Alarm Server IP Address")]
        public string AlarmServerIpAddress { get; set; }

        [Required]
        [DefaultValue("203.0.113.10")]
        [Tooltip("Local IP Address")]
        public string LocalIpAddress { get; set; }

        /// <summary>
        /// Gets or sets the from priority for the alarm.
        /// </summary>
        /// <value>The from priority for the alarm.</value>
        [Required]
        [DefaultValue(0)]
        [Tooltip("Alarm Priority From")]
        public int AlarmPriorityFrom { get; set; }

        /// <summary>
        /// Gets or sets the to priority for the alarm.
        /// </summary>
        /// <value>The to priority for the alarm.</value>
        [Required]
        [DefaultValue(100)]
        [Tooltip("Alarm Priority To")]
        public int AlarmPriorityTo { get; set; }

        /// <summary>
        /// Gets or sets the detector for the alarm.
        /// </summary>
        /// <value>The detector alarm.</value>
        [Required]
        [DefaultValue("Detector")]
        [Tooltip("Friendly text for detector")]
        public string Detector { get; set; }
        /// <summary>
        /// Read the EWS alarms.
        /// </summary>
        /// <param name="alarmItemReader">The alarm item reader.</param>
        public void ReadEwsAlarms(AlarmItemReader alarmItemReader)
        {
            // Only alarms in the Active state are passed on; nothing is kept between polls, so
            // each poll considers every active alarm the reader returns.
            var alarms = alarmItemReader.ReadData().DataRead.Where(alarm => alarm.State == EwsAlarmStateEnum.Active).ToList();
            if (alarms.Count != 0)
            {
                SendAlarmItems(alarms);
            }
        }

        /// <summary>
        /// Sends the alarm items to Indigo vision system.
        /// </summary>
        /// <param name="alarms">The alarms read from EWS.</param>
        private void SendAlarmItems(IEnumerable<AlarmResultItem> alarms)
        {
            foreach (AlarmResultItem alarm in alarms)
            {
                // Unlike the Continuum path, this match is case-sensitive and nothing is stored
                // for retry or removal.
                if (alarm.Message.Contains(Detector))
                {
                    int indexOfDetectorString = alarm.Message.IndexOf(Detector, StringComparison.Ordinal);
                    // Everything after the first detector match is parsed as the number, so
                    // "Detector 12" gives "12", but any further text after the number makes
                    // int.Parse throw.
                    string afterDetectorString = alarm.Message.Substring(indexOfDetectorString + Detector.Length, alarm.Message.Length - indexOfDetectorString - Detector.Length).Trim();
                    try
                    {
                        IvBind2 ivBind = new IvBind2();
                        // The cast keeps only the low 16 bits of the parsed value.
                        ushort detectorId = (ushort)int.Parse(afterDetectorString);
                        ivBind.SendEvent(AlarmServerIpAddress, detectorId, LocalIpAddress, DateTime.UtcNow);
                        Logger.LogDebug(LogCategory.Processor, $"Alarm Event send to Detector {detectorId}");
                    }
                    catch (Exception exception)
                    {
                        // A failed parse or send is only logged; the alarm is not tracked
                        // afterwards.
                        Logger.LogError(LogCategory.Processor, exception.Message);
                    }
                }
            }
        }
    }
}
