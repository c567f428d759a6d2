/*
 * Routes report messages to a shared text log writer. The static constructor reads the trace log
 * settings once through ReportingConfigManager. The TextWriter property turns those settings into
 * a file extension, separator, folder and limits the first time a writer is needed. Report accepts
 * only Trace messages and writes them through that writer; every other type, and any failure, goes
 * to the Windows event log and yields false.
 */
using System;
using System.Diagnostics;


namespace ZenroLix.Logging.Reporting
{
    public class Reporting : IReporting
    {
        static Reporting()
        {
            traceLogConfig = ReportingConfigManager.ReadTraceLogConfig();
        }

        public const string CSV_FileExtension = ".csv";
        public const string TXT_FileExtension = ".txt";

        private const string CSV_FieldSeperator = ",";
        private const string TXT_FieldSeperator = "\t";

        /// <summary>
        /// A struct copy taken when the type initializes, so settings saved later through
        /// ReportingConfigManager do not reach this process's writers.
        /// </summary>
        private static readonly TraceLogConfig traceLogConfig;

        private TextLogWriter textWriter ;
        public TextLogWriter TextWriter
        {
            get
            {
                // GetInstance returns one process-wide writer, so only the first Reporting to get
                // here decides its folder, extension and limits; later instances receive that same
                // writer.
                if (textWriter == null)
                {
                    string fileExtn = CSV_FileExtension;
                    string txtFieldSeperator = CSV_FieldSeperator;
                    // Any file type other than TXT, including DB, produces a comma-separated .csv
                    // file.
                    if (traceLogConfig.FileType == FileType.TXT)
                    {
                        fileExtn = TXT_FileExtension;
                        txtFieldSeperator = TXT_FieldSeperator;
                    }

                    string folderPath = traceLogConfig.FileConfiguration.FilePath;
                    if (string.IsNullOrEmpty(folderPath))
                    {
                        // An empty configured path gives a LogFiles folder under the application
                        // base directory.
                        folderPath = AppDomain.CurrentDomain.BaseDirectory + "LogFiles";
                    }

                    textWriter = TextLogWriter.GetInstance(folderPath,fileExtn, traceLogConfig.FileConfiguration.MaxFileSize,txtFieldSeperator, traceLogConfig.FileConfiguration.MaxFileCount);
                }
                return textWriter;
            }
            set { textWriter = value; }
        }

        /// <summary>
        /// This method will handle a System Report Message. 
        /// </summary>
        /// <param name="reportMessage">An object implementing the ReportMessage</param>
        /// <returns>true if the message is successfully reported. False if the message cannot be logged.</returns>
        public bool Report(ReportMessage reportMessage)
        {
            bool result = false;
                        
            try
            {
                // Check for the message type  
                switch (reportMessage.MessageType)
                {
                    case ReportMessageType.Trace:
                        // A message typed Trace that is not a TraceMessage becomes null here;
                        // WriteMessage then fails inside its own handler and returns false.
                        TraceMessage traceMessage = reportMessage as TraceMessage;
                        try
                        {
                            if (TextWriter.WriteMessage(traceMessage))
                            {
                                result = true;
                            }
                        }
                        catch (Exception ex)
                        { 
                            EventLog.WriteEntry(EVENTLOG_ENTRY, "Failed to Write the trace message . Method Name : Reporting.Report() " + ex.ToString(), EventLogEntryType.Error);
                            result = false;
                        }
                        break;                   
                    default:
                        EventLog.WriteEntry(EVENTLOG_ENTRY, "Received an unsupported Report Message type . Method Name : Reporting.Report() ", EventLogEntryType.Error);
                        result = false;
                        break;
                }
            }
            catch (Exception ex)
            {
                // Reached when, for example, reportMessage itself is null and reading MessageType
                // throws.
                EventLog.WriteEntry(EVENTLOG_ENTRY, "Failed to cast the Report message to the appropriate type( Trace/ Audit ). Method Name : Reporting.Report() "+ ex.ToString(), EventLogEntryType.Error);
                result = false;
            }

            return result;
        }

        public void Dispose()
        {
            // The getter fetches the shared writer even if this instance never wrote. Disposing it
            // closes the current file for every Reporting, and the next write anywhere opens a new
            // file.
            if (TextWriter != null)
            {
                TextWriter.Dispose();
                TextWriter = null;
            }
        }

        private static readonly string EVENTLOG_ENTRY = "RMREPORTING";
    }
}
