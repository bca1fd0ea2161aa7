using sikLib2;
using BRARETIA.ContinuumClient;
using Mongoose.Process;
using SxL.Common;

namespace BRARETIA.IndigoVisionAlarmIntegration
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using Mongoose.Common;
    using Mongoose.Common.Attributes;

    /// <summary>
    /// Continuum base class.
    /// </summary>
    public abstract class GetContinuumAlarmsBase : Processor, ILongRunningProcess
    {
        /// <summary>
        /// Database item reader.
        /// </summary>
        private ContinuumAlarmItemReader _continuumAlarmItemReader;
        /// <summary>
        /// List of alarms.
        /// </summary>
        public List<Alarm> Alarms;

        /// <summary>
        /// List of alarms which are to be deleted.
        /// </summary>
        public List<Alarm> AlarmsToBeDeleted;

        /// <summary>
        /// Is the connection available with continuum database.
        /// </summary>
        public bool IsConnected;

        /// <summary>
        /// Database connection ConnectionString.
        /// </summary>
        [Required]
        [DefaultValue("Data Source=SQLDatabaseName;Initial Catalog=ContinuumDatabaseName;Integrated Security=False;User ID=UserName;Password=Password")]
        [Tooltip("Database Connection String")]
        public string ConnectionString { get; set; }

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
        /// Gets or sets the time offset.
        /// </summary>
        /// <value>The time offset.</value>
        [Required]
        [DefaultValue(0)]
        [Tooltip("The amount of time (in minutes) added to UTC to get the current time")]
        [Range(0, 360)]
        public int TimeOffset { get; set; }

        /// <summary>
        /// Make the continuum database connection.
        /// </summary>
        public void InitiateDatabaseConnection()
        {
            try
            {
                // The reader is given a start time of UTC minus TimeOffset minutes; with
                // TimeOffset 60 at 12:00 UTC it gets 11:00. The time is fixed here, once per
                // connection.
                _continuumAlarmItemReader = new ContinuumAlarmItemReader(ConnectionString, AlarmPriorityFrom, AlarmPriorityTo, DateTime.UtcNow.AddMinutes(TimeOffset * -1));
                // IsConnected is set only after the reader was built without throwing, so the
                // processor's wait loop keeps calling this method until construction succeeds.
                IsConnected = true;
                // Both lists are created only on success, so ReadContinuumAlarms relies on a
                // successful connection before it touches them.
                Alarms = new List<Alarm>();
                AlarmsToBeDeleted = new List<Alarm>();
            }
            catch (Exception exception)
            {
                // On failure the reader field keeps whatever it held before and the lists are not
                // created.
                IsConnected = false;
                Logger.LogError(LogCategory.Processor, exception.Message);
            }
        }
        /// <summary>
        /// Read the alarms from the Continuum database.
        /// </summary>
        public void ReadContinuumAlarms()
        {
            // Without a reader there is nothing to poll; this also keeps the lists untouched
            // before they exist.
            if (_continuumAlarmItemReader == null)
            {
                return;
            }

            AlarmResults results = _continuumAlarmItemReader.ReadAlarms();
            // results.Exception is dereferenced unconditionally, so a result with no Exception
            // object throws here.
            Logger.LogDebug(LogCategory.Processor, results.Exception.Message);
            Logger.LogDebug(LogCategory.Processor, results.Status);
            if (results.Status == Status.Success)
            {
                foreach (Alarm alarm in results.Alarms)
                {
                    Logger.LogDebug("Alarm Read : " + alarm.MessageText);
                }
                // New alarms are appended to those still pending from earlier polls; an alarm
                // stays in Alarms until it is sent or rejected, so a failed send is retried on the
                // next poll.
                Alarms.AddRange(results.Alarms);
                Logger.LogDebug(LogCategory.Processor, $"Alarms added to the list : {results.Alarms.Count}");
            }
            Logger.LogDebug(LogCategory.Processor, $"Alarms to process : {Alarms.Count}");
            // With nothing pending there is no send and the delete list is not cleared.
            if (Alarms.Count != 0)
            {
                SentAlarmItems(Alarms);
                Logger.LogDebug(LogCategory.Processor, $"Alarms to be deleted are {AlarmsToBeDeleted.Count}");
                foreach (var alarm in AlarmsToBeDeleted)
                {
                    // Matching is by message text and log time, not by reference; if two pending
                    // alarms share both, only the first one found is removed for each entry.
                    var alarmToRem = Alarms.FirstOrDefault(x => x.MessageText == alarm.MessageText && x.TimeOfLog == alarm.TimeOfLog);
                    if(alarmToRem != null)
                    {
                        Logger.LogDebug(LogCategory.Processor, $"{alarmToRem.AlarmName} will be deleted.");
                        Alarms.Remove(alarmToRem);
                    }
                }
                // Cleared so the next poll starts with an empty delete list.
                AlarmsToBeDeleted.Clear();
            }
        }

        /// <summary>
        /// Sent the alarm to Indigo vision and form a list to be deleted.
        /// </summary>
        /// <param name="alarms"> The Continuum Alarms read from database. </param>
        private void SentAlarmItems(List<Alarm> alarms)
        {
            Logger.LogDebug(LogCategory.Processor, "In SentAlarmItems");
            // Each alarm ends in one of three ways: rejected and queued for deletion, sent and
            // queued for deletion, or left pending when the send throws.
            foreach (Alarm alarm in alarms)
            {
                // Message and detector text are both upper-cased, so the match ignores case.
                string alarmMessage = alarm.MessageText.ToUpper();
                string detectorString = Detector.ToUpper();

                Logger.LogDebug(LogCategory.Processor, "Alarm messasge is: " + alarmMessage);
                Logger.LogDebug(LogCategory.Processor, "Alarm detector String is: " + detectorString);

                if (!alarmMessage.Contains(detectorString))
                {
                    Logger.LogInfo(LogCategory.Processor, $"{alarm.AlarmName} does not contain the Detector string {detectorString} and it will be deleted from the list.");
                    AlarmsToBeDeleted.Add(alarm);
                    continue;
                }
                // The number is expected between the detector text and a semicolon; without a
                // semicolon the alarm can never be parsed, so it is dropped.
                if (!alarmMessage.Contains(";"))
                {
                    Logger.LogInfo(LogCategory.Processor, $"The {alarm.AlarmName} does not contain a semicolon at the end of " +
                                                           $"the Detector {alarmMessage}. This alarm will be deleted form the list.");
                    AlarmsToBeDeleted.Add(alarm);
                    continue;
                }
                int indexOfDetectorString = alarmMessage.IndexOf(detectorString, StringComparison.Ordinal);
                // Keeps the trimmed text after the first detector match. With Detector "DETECTOR"
                // and message "ZONE DETECTOR 12; FIRE" this gives "12; FIRE".
                string afterDetectorString = alarmMessage.Substring(indexOfDetectorString + detectorString.Length, alarmMessage.Length - indexOfDetectorString - detectorString.Length).Trim();

                int indexOfSemiColon = afterDetectorString.IndexOf(";", StringComparison.Ordinal);
                if (indexOfSemiColon < 0) indexOfSemiColon = afterDetectorString.Length;
                // Everything from the first semicolon onward, e.g. "; FIRE", or empty when no
                // semicolon follows the detector text.
                string afterSemicolon = afterDetectorString.Substring(indexOfSemiColon, afterDetectorString.Length - indexOfSemiColon).Trim();
                // Takes the text before the semicolon, e.g. "12". If the semicolon appears only
                // before the detector text, this part holds no semicolon and afterSemicolon is
                // empty, so detector is the whole remainder.
                string detector = afterDetectorString.Substring(0, afterDetectorString.Length - afterSemicolon.Length).Trim();

                Logger.LogDebug(LogCategory.Processor, "About to send alarm");
                try
                {
                    IvBind2 ivBind = new IvBind2();
                    // int.Parse throws on non-numeric text, which the catch below logs; the alarm
                    // then stays pending and is parsed again on each poll. The cast keeps only the
                    // low 16 bits, so 65537 becomes 1.
                    ushort detectorId = (ushort)int.Parse(detector);
                    ivBind.SendEvent(AlarmServerIpAddress, detectorId, LocalIpAddress, DateTime.UtcNow);
                    Logger.LogDebug(LogCategory.Processor, $"Alarm Event send to Detector {detectorId}");
                    // Queued for deletion only after SendEvent returned without throwing.
                    AlarmsToBeDeleted.Add(alarm);
                }
                catch (Exception exception)
                {
                    Logger.LogError(LogCategory.Processor, exception.Message);
                }
            }
        }

        /// <summary>
        /// Dispose the database connection.
        /// </summary>
        public void DisposeConnection()
        {
            _continuumAlarmItemReader?.Dispose();
        }
    }
}
