using System;
using System.IO;
using Serilog;

namespace Gektor.Common.Logging
{
    public static class LogManager
    {
        /// <summary>
        /// Sends Serilog's log to a daily file named after the program, in the user's application
        /// data.
        /// </summary>
        public static void SetUpLogger(string name)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Gektor", "Logs");
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(Path.Combine(folder, name + "-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 10)
                .CreateLogger();
        }
    }
}
