// The host's part: creates a processor by name, fills its settings and runs it until stopped.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BRARETIA.IndigoVisionAlarmIntegration;
using Mongoose.Process;

namespace Example
{
    /// <summary>
    /// dotnet run --project example -- PROCESSOR Name=Value ...
    /// </summary>
    public static class Host
    {
        public static void Main(string[] args)
        {
            Run(Create(args[0], args.Skip(1)), Task.Run(Console.In.ReadLine));
        }

        /// <summary>
        /// Creates the processor class of that name, with every setting from its [DefaultValue]
        /// and then from the Name=Value pairs.
        /// </summary>
        public static Processor Create(string processorName, IEnumerable<string> settings)
        {
            Type type = typeof(GetEwsAlarmsPorcessor).Assembly.GetTypes().Single(t => t.Name == processorName || t.FullName == processorName);
            var processor = (Processor)Activator.CreateInstance(type);
            foreach (PropertyInfo property in type.GetProperties())
            {
                var defaultValue = property.GetCustomAttribute<DefaultValueAttribute>();
                if (defaultValue != null)
                {
                    property.SetValue(processor, defaultValue.Value);
                }
            }
            foreach (string[] setting in settings.Select(setting => setting.Split('=', 2)))
            {
                PropertyInfo property = type.GetProperty(setting[0]) ?? throw new ArgumentException("Unknown setting " + setting[0]);
                property.SetValue(processor, Convert.ChangeType(setting[1], property.PropertyType, CultureInfo.InvariantCulture));
            }
            return processor;
        }

        /// <summary>
        /// Runs Execute() on a background thread until it ends or stop completes, then cancels it
        /// and waits for it; an exception from Execute() is printed.
        /// </summary>
        public static void Run(Processor processor, Task stop)
        {
            var execution = new Thread(() =>
            {
                try
                {
                    processor.Execute();
                }
                catch (Exception exception)
                {
                    Console.WriteLine($"{processor.GetType().Name} stopped: {exception.Message}");
                }
            });
            execution.Start();
            Task.WaitAny(stop, Task.Run(execution.Join));
            processor.IsCancellationRequested = true;
            execution.Join();
        }
    }
}
