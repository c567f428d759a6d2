namespace ZenroLix.Logging.Logger
{
    using System;

    /// <summary>
    /// Defines a User Friendly Interface for Logger
    /// </summary>
    public interface ILogger : IDisposable
    {
        /// <summary>
        /// Write information Message.
        /// </summary>
        /// <param name="message">Message to be written</param>
        /// <returns>True if Message Successfully written</returns>
        bool Log(string message);

        /// <summary>
        /// Write an Warning Message.
        /// </summary>
        /// <param name="message">Message to be written</param>
        /// <returns>True if Message Successfully written</returns>
        bool Warning(string message);

        /// <summary>
        /// Write an Error Message.
        /// </summary>
        /// <param name="message">Error Message to be written</param>
        /// <param name="exception">The exception that caused the error</param>
        /// <returns>True if Message Successfully written</returns>
        bool Error(string message, Exception exception);

        /// <summary>
        /// Write an Debug Message.
        /// </summary>
        /// <param name="message">Debug Message to be written</param>
        /// <returns>True if Message Successfully written</returns>
        bool Info(string message);

        /// <summary>
        /// Write an Fatal Error Message.
        /// </summary>
        /// <param name="message">Fatal Error Message to be written</param>
        /// <returns>True if Message Successfully written</returns>
        bool Fatal(string message);

        /// <summary>
        /// To Get Default Logging Level
        /// </summary>
        /// <returns>Retruns Default Level</returns>
        string GetDefaultLoggingLevel();

        /// <summary>
        /// Initialize the reporting in correct order
        /// </summary>
        /// <returns>Successfull creation of instance</returns>
        bool InitializeReporting();
    }
}
