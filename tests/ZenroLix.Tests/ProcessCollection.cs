using System;
using System.IO;
using System.Threading;
using Xunit;
using ZenroLix.Logging.Logger;
using ZenroLix.Logging.Reporting;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenroLix.Tests
{
    /// <summary>
    /// Every test shares the process-wide logging state: before the first message, the reporting
    /// settings point at a fresh folder with small limits, and one Logger stays open so that the
    /// shared Process keeps its file watcher.
    /// </summary>
    public class LoggingFixture : IDisposable
    {
        public const int MaxFileSize = 1;
        public const int MaxFileCount = 3;

        private readonly TraceLogConfig shipped;

        public LoggingFixture()
        {
            LogFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestLogFiles");
            if (Directory.Exists(LogFolder))
            {
                Directory.Delete(LogFolder, true);
            }

            shipped = ReportingConfigManager.ReadTraceLogConfig();
            ReportingConfigManager.SaveTraceLogConfig(new TraceLogConfig
            {
                FileType = FileType.CSV,
                FileConfiguration = new FileConfiguration { FilePath = LogFolder, MaxFileSize = MaxFileSize, MaxFileCount = MaxFileCount }
            });
            // The test host's base directory lacks the trailing separator that Process expects of
            // a program's, so the plug-in's folder is saved as a program would find it.
            LoggingConfigurationManager.SaveReportingAssemblyPath(AppDomain.CurrentDomain.BaseDirectory);
            Logger = new Logger("Tests");
        }

        public string LogFolder { get; private set; }

        public ILogger Logger { get; private set; }

        public void Dispose()
        {
            Logger.Dispose();
            ReportingConfigManager.SaveTraceLogConfig(shipped);
        }

        /// <summary>
        /// Polls until the condition holds, as the config file watcher reacts after a second.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100; i++)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }
    }

    [CollectionDefinition("Process")]
    public class ProcessCollection : ICollectionFixture<LoggingFixture>
    {
    }
}
