/*
 * Polls a SQL Server alarm view for alarms logged after a moving time watermark and keeps those
 * whose priority falls in a configured range. The constructor opens one connection that every
 * ReadAlarms call reuses until Dispose closes it. Each read queries rows newer than the watermark,
 * keeps the matching priorities and returns them in an AlarmResults. It then moves the watermark
 * to the newest kept alarm, so repeated calls return only new alarms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;


namespace BRARETIA.ContinuumClient
{
    public class ContinuumAlarmItemReader : IDisposable
    {
        private SqlConnection _sqlConnection;
        private string ConnectionString
        {
            get;
        }

        private int PriorityFrom
        {
            get;
        }
        private int PriorityTo
        {
            get;
        }

        /// <summary>
        /// The watermark is kept in UTC but sent to the query as local time; ReadAlarms advances it
        /// after each successful read.
        /// </summary>
        private DateTime LastAlarmTimeUtc
        {
            get;set;
        }

        public ContinuumAlarmItemReader(string connectionString, int priorityFrom, int priorityTo)
        {
            PriorityFrom = priorityFrom;
            PriorityTo = priorityTo;
            ConnectionString = connectionString;
            // Starting from now means only alarms logged after construction are ever returned.
            LastAlarmTimeUtc = DateTime.UtcNow;
            // Opening here means a bad connection string or unreachable server throws from the
            // constructor.
            CreateConnection();
        }

        public ContinuumAlarmItemReader(string connectionString, int priorityFrom, int priorityTo, DateTime lastAlarmDate)
        {
            PriorityFrom = priorityFrom;
            PriorityTo = priorityTo;
            ConnectionString = connectionString;
            // A value with Kind Unspecified is treated as UTC when ReadAlarms calls ToLocalTime on
            // it.
            LastAlarmTimeUtc = lastAlarmDate;
            CreateConnection();
        }


        private void CreateConnection()
        {           
            _sqlConnection = new SqlConnection(ConnectionString);
            _sqlConnection.Open();
        }

        public AlarmResults ReadAlarms()
        {
            AlarmResults alarmResults = new AlarmResults();
            var alarmsList = new List<Alarm>();
            var sqlCommand = new SqlCommand(CreateAlarmCommand, _sqlConnection);
            // TimeOfLog is compared against local time, so the UTC watermark is converted for each
            // query.
            sqlCommand.Parameters.AddWithValue("@LastAlarmTimeUtc", LastAlarmTimeUtc.ToLocalTime());
            try
            {
                using SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                while (sqlDataReader.Read())
                {
                    // Columns are read by position in the SELECT order; a NULL in FromState,
                    // ToState or Priority yields an empty string and int.Parse throws
                    // FormatException.
                    Alarm alarm = new Alarm()
                    {
                        PointName = sqlDataReader[0].ToString(),
                        NotifyClassName = sqlDataReader[1].ToString(),
                        AlarmName = sqlDataReader[2].ToString(),
                        TimeStamp = sqlDataReader.GetDateTime(3),
                        MessageText = sqlDataReader[4].ToString(),
                        FromState = int.Parse(sqlDataReader[5].ToString()),
                        ToState = int.Parse(sqlDataReader[6].ToString()),
                        TimeOfLog = sqlDataReader.GetDateTime(7),
                        Priority = int.Parse(sqlDataReader[8].ToString())
                    };
                    // Inclusive range filtered after fetching: with From 1 and To 3, priorities 1,
                    // 2 and 3 are kept and 4 is dropped.
                    if (alarm.Priority >= PriorityFrom && alarm.Priority <= PriorityTo)
                    {
                        alarmsList.Add(alarm);
                    }
                }
                // Only kept alarms move the watermark, so newer filtered-out rows are fetched
                // again on later calls; with none kept it stays unchanged.
                var lastAlarm = alarmsList.OrderByDescending(alm => alm.TimeOfLog).FirstOrDefault();
                // GetDateTime returns Kind Unspecified, which ToUniversalTime treats as local
                // time.
                if (lastAlarm != null) LastAlarmTimeUtc = lastAlarm.TimeOfLog.ToUniversalTime();
                alarmResults.Alarms.AddRange(alarmsList);
                // On success this field carries a diagnostic summary, not an error.
                alarmResults.Exception = new ApplicationException(string.Format("Last Alarm Time UTC {0} : SQL Reader Has Rows {1} : Alarms List Count : {2} : Transferred Alarms List {3} : Priority From {4} Priority To {5}",
                    LastAlarmTimeUtc, sqlDataReader.HasRows, alarmsList.Count, alarmResults.Alarms.Count, PriorityFrom, PriorityTo));
                alarmResults.Status = Status.Success;
                sqlDataReader.Close();
            }
            catch (ApplicationException ex)
            {
                // Only ApplicationException is caught here; SQL and parse errors still reach the
                // caller, after the data reader is closed so the connection can be used again.
                alarmResults.Exception = ex;
                alarmResults.Status = Status.Failed;
            }
            return alarmResults;
        }

        /// <summary>
        /// Priority is one character cut from the priority string by ToState: 2 takes the 11th, 0
        /// the 13th, any other the 12th. The strict greater-than skips an alarm logged exactly at
        /// the watermark.
        /// </summary>
        public String CreateAlarmCommand =>
            "SELECT PointName, NotifyClassName, AlarmName,TimeStamp, MessageText, FromState, " +
                "ToState, TimeOfLog, " +
            "CASE WHEN ToState = 2 " +
            "THEN cast(substring(priority,11,1) as smallint) " +
            "WHEN ToState = 0 " +
            "THEN cast(substring(priority,13,1) as smallint) " +
            "ELSE cast(substring(priority,12,1) as smallint) " +
            "END AS Priority " +
            "FROM AlarmView_V avv " +
            "WHERE TimeOfLog > @LastAlarmTimeUtc ";


        #region IDisposable Support
        public void Dispose()
        {
            try
            {
                // Only ApplicationException is caught, so other errors from Close reach the
                // caller.
                _sqlConnection.Close();
            }
            catch (ApplicationException ex)
            {
                Console.WriteLine(ex);
            }           
        }
        #endregion
    }
}
