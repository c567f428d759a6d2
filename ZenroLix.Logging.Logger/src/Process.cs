namespace ZenroLix.Logging.Logger
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Threading;

    using ZenroLix.Logging.Reporting;

    /// <summary>
    /// Handles the Logger as singleton.
    /// </summary>
    internal sealed class Process : IDisposable
    {
        #region defintions
        /// <summary>
        ///  Name of the Interface for the reporting classes.
        /// </summary>
        private const string ReportingInterface = "IReporting";

        /// <summary>
        ///  Name of the Configuration File.
        /// </summary>
        private const string configFileName = "ZenroLix.Logging.xml";
        #endregion

        #region Memeber varibales
        /// <summary>
        /// Number of objects used in the singleto
        /// </summary>
        private static int ObjectCount = 0;

        /// <summary>
        /// Reference to IReporting
        /// </summary>
        private static IReporting reporting = null;

        /// <summary>
        /// Configuration to identify the reporting assembly and logging level
        /// </summary>
        private static LoggingConfig config;

        /// <summary>
        /// Culture used to format the reporting assembly path
        /// </summary>
        private static readonly CultureInfo CultureInformation = new CultureInfo("en-GB");

        /// <summary>
        /// Logger instance.
        /// </summary>
        private static Process instance;

        /// <summary>
        /// Locking variable for the config file watching
        /// </summary>
        private static readonly object lockConfig = new object();

        /// <summary>
        /// FileSystemWatcher for config file change
        /// </summary>
        private static FileSystemWatcher fileSystemWatcher = null;

        /// <summary>
        /// Locking variable to enhance Singlton
        /// </summary>
        private static readonly object lockLogger = typeof(Process);
        #endregion

        /// <summary>
        /// Prevents a default instance of the <see cref="Process" /> class from being created.
        /// </summary>
        private Process()
        {
            // The first Configuration read loads the XML file, so a missing or invalid file fails
            // the constructor and therefore CreateInstance.
            config = LoggingConfigurationManager.Configuration;
            // An empty plug-in path defaults to the application directory and is written back to
            // the file.
            if (string.IsNullOrEmpty(config.ReportingAssembly.Path))
            {
                // Create path using application exe to retrieve the reporting assebmmly path
                string path = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
                LoggingConfigurationManager.SaveReportingAssemblyPath(path);
                config = LoggingConfigurationManager.Configuration;
            }

            // Watching starts before the plug-in loads, so a level change is picked up even if
            // loading fails.
            this.StartConfigFileWatching();
            this.InitialiseReporting();
        }

        /// <summary>
        /// Returns the singleton instance of the Logger.
        /// </summary>
        /// <returns>Returns the singleton instance of the Logger.</returns>
        public static Process CreateInstance()
        {
            lock (lockLogger)
            {
                // The count goes up on every call, even when the existing instance is returned.
                ++ObjectCount;
                if (instance == null)
                {
                    instance = new Process();
                }
                else if (ObjectCount == 1)
                {
                    // The last holder had disposed, which stopped the watcher; start it again.
                    instance.StartConfigFileWatching();
                }

                return instance;
            }
        }

        /// <summary>
        /// Method to deliver message and create ReportMessage to report.
        /// </summary>
        /// <param name="componentName">Name of the Component</param>
        /// <param name="loglevel">LogLevel to Report with</param>
        /// <param name="message">Actual message to report</param>
        /// <param name="ex">Exception that has been throw and wished to be logged.</param>
        /// <returns>return fails if message not reported</returns>
        internal bool Log(string componentName, LogLevel loglevel, string message, Exception ex)
        {
            bool isSuccessfull = true;

            // if loglevel is less than default logging level of process then no report or wrtting to logtableor output. 
            if (loglevel >= config.DefaultLogLevel)
            {
                try
                {
                    // StackTrace class may be impeded by a security policy. 
                    string methodName = string.Empty;
                    try
                    {
                        StackTrace stackTrace = new StackTrace();
                        // Frame 0 is this method, 1 is the Logger wrapper and 2 is its caller, so
                        // this is the user method name only when called through Logger.
                        StackFrame stackFrame = stackTrace.GetFrame(2);
                        methodName = stackFrame.GetMethod().Name;
                    }
                    catch (Exception)
                    {
                        methodName = string.Empty;
                    }

                    if (ex != null)
                    {
                        message = message + " - " + ex.ToString();
                    }

                    // Reporting names the level one place lower, with Trace and Debug both written as LOG.
                    TraceMessage reportMessage = new TraceMessage(componentName, (ZenroLix.Logging.Reporting.LogLevel)Math.Max((int)loglevel - 1, 0), methodName, message);

                    // If reporting interface isn't valid, attempt to reload again.
                    if (reporting == null)
                    {
                        this.InitialiseReporting();
                    }

                    isSuccessfull = reporting.Report(reportMessage);
                }
                catch (Exception e1)
                {
                    this.InternalLog(LogLevel.Error, "Exception writing to log file.", e1);
                    isSuccessfull = false;
                }
            }

            return isSuccessfull;
        }

        /// <summary>
        /// Read general configuration information from the config file.
        /// Load the instance of the reportee into memory.
        /// </summary>
        /// <returns>True if one Reporting Assembly is Loadded correctly</returns>
        public bool InitialiseReporting()
        {
            // Success is reported only when the type is found, implements IReporting and has a
            // public parameterless constructor; every other failure returns false and writes to
            // the event log.
            bool isSuccessfull = true;

            try
            {
                string path = config.ReportingAssembly.Path;
                string fileName = config.ReportingAssembly.FileName;
                string type = config.ReportingAssembly.Type;

                // Load the Reporting Interface dynamically.
                Assembly assembly = Assembly.LoadFile(string.Format(CultureInformation, "{0}{1}{2}", path, Path.DirectorySeparatorChar, fileName));
                Type reportingType = assembly.GetType(type);

                // Get the interface type.
                Type interfaceType = reportingType.GetInterface(ReportingInterface);

                // Make sure the type exists.
                if (interfaceType != null)
                {
                    reporting = (IReporting)reportingType.GetConstructor(Type.EmptyTypes).Invoke(null);
                }
                else
                {
                    string message = "The assembly, {0} is not a valid data source plug-in as it is not implementing the required interface, {1} ";
                    this.InternalLog(LogLevel.Warning, string.Format(CultureInformation, message, fileName, ReportingInterface), null);
                    isSuccessfull = false;
                }
            }
            catch (Exception ex)
            {
                this.InternalLog(LogLevel.Error, "Exception trapped creating the instance of IReporting.", ex);
                isSuccessfull = false;
            }

            return isSuccessfull;
        }

        /// <summary>
        /// Start watching the config file.
        /// </summary>
        private void StartConfigFileWatching()
        {
            // Any earlier watcher is released first so only one watcher and handler stay live.
            this.StopConfigFileWatching();

            lock (lockConfig)
            {
                try
                {
                    fileSystemWatcher = new FileSystemWatcher();
                    fileSystemWatcher.Path = AppDomain.CurrentDomain.BaseDirectory;
                    fileSystemWatcher.Filter = configFileName;
                    // Only last-write changes to the configuration file in the application
                    // directory raise the event; renames and creation do not.
                    fileSystemWatcher.NotifyFilter = NotifyFilters.LastWrite;
                    fileSystemWatcher.Changed += new FileSystemEventHandler(this.OnConfigurationChanged);
                    fileSystemWatcher.EnableRaisingEvents = true;
                }
                catch (Exception ex)
                {
                    this.InternalLog(LogLevel.Error, "Unable to Start Config File Watching", ex);
                }
            }
        }

        /// <summary>
        ///  Deserialise the config in case the config has changed.
        /// </summary>
        /// <param name="source">File System object</param>
        /// <param name="e">File System event</param>
        private void OnConfigurationChanged(object source, FileSystemEventArgs e)
        {
            // Wait for the process writing the config file to complete.
            Thread.Sleep(1000);

            // Passing true means only DefaultLogLevel is refreshed while a configuration is held.
            LoggingConfigurationManager.Deserialize(true);
            // The new level applies to the next Log call; the plug-in is not reloaded.
            config = LoggingConfigurationManager.Configuration;
        }

        /// <summary>
        /// Stop the watching of the file system.
        /// </summary>
        private void StopConfigFileWatching()
        {
            lock (lockConfig)
            {
                try
                {
                    if (fileSystemWatcher != null)
                    {
                        fileSystemWatcher.EnableRaisingEvents = false;
                        fileSystemWatcher.Dispose();
                    }
                }
                catch (Exception e1)
                {
                    this.InternalLog(LogLevel.Error, "Unable to Remove Config File Watching", e1);
                }

                fileSystemWatcher = null;
            }
        }

        /// <summary>
        /// Internal Logging in the event of a fatal error.
        /// </summary>
        /// <param name="loglevel">LogLevel to Report with</param>
        /// <param name="message">Actual message to report</param>
        /// <param name="exception">Exception that has been throw and wished to be logged.</param>
        private void InternalLog(LogLevel loglevel, string message, Exception exception)
        {
            // Internal failures go to the "RMREPORTING" event source, never to the plug-in, so
            // errors in the plug-in do not loop back into it.
            EventLog.WriteEntry("RMREPORTING", message + " " + (exception != null ? exception.ToString() : string.Empty), this.ComposeEventLogEntryType(loglevel));
        }

        /// <summary>
        /// Converts LogLevel to correct LogLevel Type
        /// </summary>
        /// <param name="level">LogLevel to be converted</param>
        /// <returns>Event Log Light EventLogEntryType</returns>
        private EventLogEntryType ComposeEventLogEntryType(LogLevel level)
        {
            // Debug, Trace and any other level map to SuccessAudit.
            EventLogEntryType type = EventLogEntryType.SuccessAudit;
            switch (level)
            {
                case LogLevel.Fatal:
                    type = EventLogEntryType.Error;
                    break;
                case LogLevel.Warning:
                    type = EventLogEntryType.Warning;
                    break;
                case LogLevel.Info:
                    type = EventLogEntryType.Information;
                    break;
                case LogLevel.Error:
                    type = EventLogEntryType.Error;
                    break;
                default:
                    break;
            }

            return type;
        }

        /// <summary>
        /// Get logging level from config
        /// </summary>
        /// <returns>string default logging level</returns>
        public string GetLoggingLevel()
        {
            // An unlisted value returns the empty string.
            var defLevel = string.Empty;

            // This reads the configuration manager's copy, not the static config field used for
            // filtering in Log.
            var logLevel = LoggingConfigurationManager.Configuration.DefaultLogLevel;
            switch (logLevel)
            {
                case LogLevel.Debug:
                    defLevel = LogLevel.Debug.ToString();
                    break;
                case LogLevel.Error:
                    defLevel = LogLevel.Error.ToString();
                    break;
                case LogLevel.Info:
                    defLevel = LogLevel.Info.ToString();
                    break;
                case LogLevel.Warning:
                    defLevel = LogLevel.Warning.ToString();
                    break;
                case LogLevel.Trace:
                    defLevel = LogLevel.Trace.ToString();
                    break;
                case LogLevel.Fatal:
                    defLevel = LogLevel.Fatal.ToString();
                    break;
                default:
                    break;
            }

            return defLevel;
        }

        /// <summary>
        /// Releases the shared resources when the last user disposes.
        /// </summary>
        public void Dispose()
        {
            // Under the same lock as CreateInstance, so the count stays right across threads.
            lock (lockLogger)
            {
                --ObjectCount;
                // Only the last holder releases the watcher and the plug-in; earlier callers just
                // decrement the count.
                if (ObjectCount == 0)
                {
                    this.StopConfigFileWatching();

                    if (reporting != null)
                    {
                        reporting.Dispose();
                    }

                    // The singleton instance is kept, so a later CreateInstance reuses it, starts
                    // the file watcher again, and Log reloads the plug-in on its next call.
                    reporting = null;
                }
            }
        }
    }
}
