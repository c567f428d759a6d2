/*
 * Writes messages through one logger at info, plain, warning, error and fatal level. It saves a
 * padded level string and prints the stored default level, then checks both configuration files.
 * After the logger is disposed, it saves the level Info and prints the current log file's path.
 */
using System;
using ZenroLix.Logging.Logger;
using ZenroLix.Logging.Reporting;

namespace ZenroLix.Logging.Example
{
    /// <summary>
    /// Logs at several levels, raises the default level, validates both settings files and prints
    /// the log file written.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            using (ILogger logger = new Logger.Logger("LoggingExample"))
            {
                logger.Info("Written only when the default level is Trace or Debug.");
                logger.Log("Started.");
                logger.Warning("Disk almost full.");
                logger.Error("Could not open the file.", new InvalidOperationException("File in use."));

                LoggingConfigurationManager.SaveLogLevelWithString(" warning ");
                Console.WriteLine("Default level saved: " + LoggingConfigurationManager.Configuration.DefaultLogLevel);

                string message;
                // Validate gives its verdict as the return value and its text through the out
                // parameter. The same message variable is reused for the reporting check.
                Console.WriteLine("ZenroLix.Logging.xml valid: " + LoggingConfigurationManager.Validate(out message) + " " + message);
                Console.WriteLine("ZenroLix.Reporting.xml valid: " + ReportingConfigManager.Validate(out message) + " " + message);

                logger.Fatal("Stopping.");
            }

            LoggingConfigurationManager.SaveLogLevelWithString("Info");
            Console.WriteLine("Log file: " + ReportingConfigManager.GetCurrentLogFile());
        }
    }
}
