/*
 * Checks the Continuum alarm reader and processor against ContinuumDatabaseServer, which listens
 * on a free port and is backed by a new temporary SQLite file, created in the constructor and
 * deleted in Dispose for each test instance. Tests put rows straight into that file with Insert or
 * ExecuteSqlite. They then read the rows over TDS, either with ContinuumAlarmItemReader or with a
 * processor built by Host.Create and run by HostRun.Capture, whose output the assertions search.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BRARETIA.ContinuumClient;
using BRARETIA.IndigoVisionAlarmIntegration;
using Example;
using Microsoft.Data.Sqlite;
using Servers;
using Xunit;

namespace Tests
{
    public class ContinuumTests : IDisposable
    {
        /// <summary>
        /// The file does not exist yet, so the server's constructor builds the schema in it from
        /// continuum.sql.
        /// </summary>
        private readonly string _databaseFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        private readonly ContinuumDatabaseServer _server;

        public ContinuumTests()
        {
            // Port 0 lets the system choose a free port, which ConnectionString reads back through
            // Port.
            _server = new ContinuumDatabaseServer(0, _databaseFile);
        }

        /// <summary>
        /// The server accepts any login, so the user and password only need to be present; Connect
        /// Timeout keeps the unreachable-server test short.
        /// </summary>
        private string ConnectionString => $"Data Source=127.0.0.1,{_server.Port};User ID=sa;Password=secret;Connect Timeout=5";

        /// <summary>
        /// Adds alarm rows logged a minute ago, a second apart, in the given order.
        /// </summary>
        private void Insert(params (string Message, int ToState, string Priority)[] rows)
        {
            using var connection = new SqliteConnection("Data Source=" + _databaseFile);
            connection.Open();
            DateTime timeOfLog = DateTime.Now.AddMinutes(-1);
            foreach (var row in rows)
            {
                timeOfLog = timeOfLog.AddSeconds(1);
                using var command = connection.CreateCommand();
                // Values go by position, so their order must match the nine columns of
                // AlarmView_V; @Message and @Time each fill two of them.
                command.CommandText = "INSERT INTO AlarmView_V VALUES ('Point', 'Class', @Message, @Time, @Message, 1, @ToState, @Time, @Priority)";
                command.Parameters.AddWithValue("@Message", row.Message);
                // Stored as text; for DATETIME columns the server parses this text back with
                // DateTime.Parse before sending it.
                command.Parameters.AddWithValue("@Time", timeOfLog.ToString("yyyy-MM-dd HH:mm:ss"));
                command.Parameters.AddWithValue("@ToState", row.ToState);
                command.Parameters.AddWithValue("@Priority", row.Priority);
                command.ExecuteNonQuery();
            }
        }

        private void ExecuteSqlite(string commandText)
        {
            using var connection = new SqliteConnection("Data Source=" + _databaseFile);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = commandText;
            command.ExecuteNonQuery();
        }

        private GetContinuumAlarmsProcessor CreateProcessor(params string[] settings)
        {
            // Host.Create applies the pairs in order, so an extra setting such as
            // AlarmPriorityTo=7 overrides the default list, and settings left out, such as
            // Detector, keep their [DefaultValue].
            return (GetContinuumAlarmsProcessor)Host.Create("GetContinuumAlarmsProcessor", new[]
            {
                "ConnectionString=" + ConnectionString, "AlarmServerIpAddress=127.0.0.1", "LocalIpAddress=127.0.0.1",
                "AlarmPriorityFrom=1", "AlarmPriorityTo=5", "TimeOffset=5"
            }.Concat(settings));
        }

        [Fact]
        public void ProcessorSendsDetectorsBeforeASemicolonAndDropsOrKeepsTheRest()
        {
            Insert(("ZONE DETECTOR 12; FIRE", 2, "XXXXXXXXXX333"), ("FIRE; ZONE DETECTOR 13", 2, "XXXXXXXXXX333"),
                ("ALARM 14; FIRE", 2, "XXXXXXXXXX333"), ("DETECTOR 16 FIRE", 2, "XXXXXXXXXX333"), ("DETECTOR X1; FIRE", 2, "XXXXXXXXXX333"));
            GetContinuumAlarmsProcessor processor = CreateProcessor();

            string output = HostRun.Capture(processor, 2500);

            // Only 12 and 13 become events; the ALARM 14 and DETECTOR 16 rows give neither an
            // event nor an entry in Alarms, and only the X1 row is kept.
            Assert.Equal(new[] { 12, 13 }, HostRun.Events(output));
            Assert.Equal(new[] { "DETECTOR X1; FIRE" }, processor.Alarms.Select(alarm => alarm.MessageText));
            // Host.Run prints "stopped:" only when Execute throws, so this checks that no
            // exception escaped.
            Assert.DoesNotContain("stopped:", output);
        }

        [Fact]
        public void HostFillsDefaultsAndRefusesMissingOrOutOfRangeSettings()
        {
            GetContinuumAlarmsProcessor processor = CreateProcessor("AlarmPriorityTo=7");
            Assert.Equal("Detector", processor.Detector);
            Assert.Equal(7, processor.AlarmPriorityTo);

            // Processor.Execute validates the settings before running, and Host.Run prints the
            // validation message. "Detector=" splits into an empty value, which the Required check
            // refuses.
            Assert.Contains("stopped: The field TimeOffset must be between 0 and 360.", HostRun.Capture(CreateProcessor("TimeOffset=400"), 1500));
            Assert.Contains("stopped: The Detector field is required.", HostRun.Capture(CreateProcessor("Detector="), 1500));
        }

        [Fact]
        public void ReaderKeepsPrioritiesChosenByToStateWithinInclusiveBoundsOnce()
        {
            Insert(("A", 2, "XXXXXXXXXX177"), ("B", 1, "XXXXXXXXXX757"), ("C", 0, "XXXXXXXXXX773"),
                ("D", 2, "XXXXXXXXXX066"), ("E", 0, "XXXXXXXXXX116"));
            using var reader = new ContinuumAlarmItemReader(ConnectionString, 1, 5, DateTime.UtcNow.AddMinutes(-5));
            using var readerFromNow = new ContinuumAlarmItemReader(ConnectionString, 0, 9);

            AlarmResults results = reader.ReadAlarms();

            Assert.Equal(Status.Success, results.Status);
            // The expected priorities come from the test data: a ToState of 2 takes the third
            // digit from the end of Priority, 1 the second and 0 the last. A in ...177 gives 1, B
            // in ...757 gives 5 and C in ...773 gives 3, while D gives 0 and E gives 6, both
            // outside 1–5.
            Assert.Equal(new[] { "A 1", "B 5", "C 3" }, results.Alarms.Select(alarm => alarm.MessageText + " " + alarm.Priority));
            // A second read returns nothing, and a reader created without a start time sees none
            // of the rows that already exist.
            Assert.Empty(reader.ReadAlarms().Alarms);
            Assert.Empty(readerFromNow.ReadAlarms().Alarms);
        }

        [Fact]
        public void ReaderClosesItsRowsWhenARowCannotBeParsed()
        {
            Insert(("ZONE DETECTOR 12; FIRE", 2, "XXXXXXXXXX333"));
            // ToState now holds text, so the server's data-based typing sends that column as
            // nvarchar, and the reader's parse throws.
            ExecuteSqlite("UPDATE AlarmView_V SET ToState = 'x'");
            using var reader = new ContinuumAlarmItemReader(ConnectionString, 1, 5, DateTime.UtcNow.AddMinutes(-5));

            Assert.Throws<FormatException>(() => reader.ReadAlarms());
            ExecuteSqlite("UPDATE AlarmView_V SET ToState = 2");

            // After the failed read the same reader still works and returns the row, so the
            // failure did not move it past that row.
            Assert.Equal(new[] { 3 }, reader.ReadAlarms().Alarms.Select(alarm => alarm.Priority));
        }

        [Fact]
        public async Task UnreachableServerThrowsFromTheReaderAndTheProcessorStillStops()
        {
            // With the listener stopped, the connection is refused, so the reader's constructor
            // throws.
            _server.Dispose();
            Assert.Throws<SqlException>(() => new ContinuumAlarmItemReader(ConnectionString, 1, 5));

            Task run = Task.Run(() => HostRun.Capture(CreateProcessor(), 1500));
            // The processor must stop within 10 s even though every connection attempt fails.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(10000)));
        }

        public void Dispose()
        {
            _server.Dispose();
            // Pooled SQLite connections keep the file open; clearing the pools lets File.Delete
            // remove it.
            SqliteConnection.ClearAllPools();
            File.Delete(_databaseFile);
        }
    }
}
