using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Example;
using Mongoose.Process;
using Xunit;

// Every test reads standard output, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs a processor through the example host and keeps what it wrote.
    /// </summary>
    internal static class HostRun
    {
        public static string Capture(Processor processor, int milliseconds)
        {
            var output = new StringWriter();
            TextWriter original = Console.Out;
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                Host.Run(processor, Task.Delay(milliseconds));
            }
            finally
            {
                Console.SetOut(original);
            }
            return output.ToString();
        }

        /// <summary>
        /// The detectors of the IndigoVision events in the output, in order.
        /// </summary>
        public static int[] Events(string output)
        {
            return Regex.Matches(output, @"IndigoVision event: detector (\d+)").Select(match => int.Parse(match.Groups[1].Value)).ToArray();
        }
    }
}
