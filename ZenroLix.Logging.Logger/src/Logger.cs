namespace ZenroLix.Logging.Logger
{
    using System;

    using ZenroLix.Logging.Reporting;

    /// <summary>
    /// Defines a User Friendly Interface for ILogger
    /// </summary>
    public class Logger : ILogger
    {
        /// <summary>
        /// Shared logger process.
        /// </summary>
        private Process logger;

        /// <summary>
        /// Assigned component selected to Log
        /// </summary>
        private string componentName = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="Logger"/> class.
        /// </summary>
        /// <param name="component">Component Name</param>
        public Logger(string component)
        {
            // Each Logger shares one Process and only adds its own component name to every
            // message.
            this.componentName = component;
            // CreateInstance counts every caller, so each Logger must be disposed once for the
            // shared reporter to be released.
            this.logger = Process.CreateInstance();
        }

        /// <summary>
        /// Dispose the Process instance
        /// </summary>
        public void Dispose()
        {
            // Only the last Dispose across all Loggers stops the watcher and disposes the
            // reporter.
            this.logger.Dispose();
        }

        #region Public Methods
        /// <summary>
        /// An Message is logged. The correct method is checked.
        /// </summary>
        /// <param name="message">Message to be reported</param>
        /// <returns>True if reported</returns>
        public bool Log(string message)
        {
            // Log reports at Info.
            return this.logger.Log(this.componentName, LogLevel.Info, message, null);
        }

        /// <summary>
        /// An Message is logged. The correct method is checked.
        /// </summary>
        /// <param name="message">Message to be reported</param>
        /// <returns>True if reported</returns>
        public bool Warning(string message)
        {
            return this.logger.Log(this.componentName, LogLevel.Warning, message, null);
        }

        /// <summary>
        /// An Message is logged. The correct method is checked.
        /// </summary>
        /// <param name="message">Message to be reported</param>
        /// <param name="exception">Exception to be reported</param>
        /// <returns>True if reported</returns>
        public bool Error(string message, Exception exception)
        {
            return this.logger.Log(this.componentName, LogLevel.Error, message, exception);
        }

        /// <summary>
        /// An Message is logged. The correct method is checked.
        /// </summary>
        /// <param name="message">Message to be reported</param>
        /// <returns>True if reported</returns>
        public bool Info(string message)
        {
            // Info reports at LogLevel.Trace, not LogLevel.Info.
            return this.logger.Log(this.componentName, LogLevel.Trace, message, null);
        }

        /// <summary>
        /// An Message is logged. The correct method is checked.
        /// </summary>
        /// <param name="message">Message to be reported</param>
        /// <returns>True if reported</returns>
        public bool Fatal(string message)
        {
            return this.logger.Log(this.componentName, LogLevel.Fatal, message, null);
        }

        /// <summary>
        /// To Get Default Logging Level
        /// </summary>
        /// <returns>Retruns Default Level</returns>
        public string GetDefaultLoggingLevel()
        {
            return this.logger.GetLoggingLevel();
        } 

        /// <summary>
        /// Create the instance of IReporting in the correct order
        /// </summary>
        /// <returns>Successfull creation of instance</returns>
        public bool InitializeReporting()
        {
            return this.logger.InitialiseReporting();
        }
        #endregion
    }
}
