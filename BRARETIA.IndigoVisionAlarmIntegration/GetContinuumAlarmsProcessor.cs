namespace BRARETIA.IndigoVisionAlarmIntegration
{
    using System.Collections.Generic;
    using System.Threading;
    using Mongoose.Common;
    using Mongoose.Common.Attributes;

    /// <summary>
    /// Continuum Alarm Processor.
    /// </summary>
    [ConfigurationDefaults("Continuum Alarms Processor", "Reads the alarms from Continuum Database and sends events to Indigo Vision System.")]
    public class GetContinuumAlarmsProcessor : GetContinuumAlarmsBase
    {
        /// <summary>
        /// Main Execution of the process.
        /// </summary>
        /// <returns>Returns an empty list of prompts</returns>
        protected override IEnumerable<Prompt> Execute_Subclass()
        {
            // wait until database is connected
            while (!IsConnected && !IsCancellationRequested)
            {
                // Retries once a second until the reader is built or cancellation is requested.
                InitiateDatabaseConnection();
                Thread.Sleep(1000);
            }

            // read alarms from continuum until cancelled
            while (!IsCancellationRequested)
            {
                // Polls once a second; each pass also retries alarms still pending from earlier
                // passes.
                ReadContinuumAlarms();
                Thread.Sleep(1000);
            }

            // Reached only after cancellation; without a connection there is nothing to close.
            DisposeConnection();

            return new List<Prompt>();
        }
    }
}
