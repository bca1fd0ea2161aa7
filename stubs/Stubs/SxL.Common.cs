// Stand-in for the SmartConnector host's logger: one line a call on standard output.
using System;
using Mongoose.Common;

namespace SxL.Common
{
    /// <summary>
    /// Writes log lines with their level and category.
    /// </summary>
    public static class Logger
    {
        public static void LogDebug(string message)
        {
            Console.WriteLine($"DEBUG {message}");
        }

        public static void LogDebug(LogCategory category, object value)
        {
            Console.WriteLine($"DEBUG [{category}] {value}");
        }

        public static void LogInfo(LogCategory category, string message)
        {
            Console.WriteLine($"INFO [{category}] {message}");
        }

        public static void LogError(LogCategory category, string message)
        {
            Console.WriteLine($"ERROR [{category}] {message}");
        }
    }
}
