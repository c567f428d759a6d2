/*
 * Appends delimited trace lines to timestamped files in one folder through a single process-wide
 * writer. It starts a new file when the current one reaches the size limit and deletes the oldest
 * files beyond the count limit. GetInstance builds the instance once from its first caller's
 * settings and ignores later arguments. WriteMessage opens a file lazily, writes and flushes a
 * line, and closes the file once it is large enough so the next call opens another; Dispose closes
 * the open file the same way. Failures go to the Windows event log, with consecutive repeats of
 * the same text suppressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Collections;
using System.Threading;

namespace ZenroLix.Logging.Reporting
{
    public class TextLogWriter : IDisposable
    {        
        
        /// <summary>
        /// Set once by GetInstance and never cleared, so Dispose does not end the singleton.
        /// </summary>
        private static TextLogWriter instance;
        private static readonly object writerLock = new object();
        /// <summary>
        /// Holds only the last message text, so a run of the same failure logs once and logs again
        /// only after a different message.
        /// </summary>
        private static string lastErrorMsg = string.Empty;
        /// <summary>
        /// With one-second resolution, two files started within the same second share a name, which
        /// GetUniqueFile resolves.
        /// </summary>
        private static readonly string FILE_NAME_FORMAT = "dd-MM-yyyy_HH.mm.ss";

        private string filePath;
        private string fileExtn = ".txt";
        /// <summary>
        /// Replaced by the configured size times 1,000,000 when that is above zero.
        /// </summary>
        private long maxFileSize = 2000000; //2M in bytes
        private int maxFileCount = 100;
        private string txtFieldSeperator = ",";
        private StreamWriter writer;
        /// <summary>
        /// The open file's path, measured after every write to decide when to roll over.
        /// </summary>
        private string currentFile;

        private static readonly string EVENTLOG_ENTRY = "RMREPORTING";

        private TextLogWriter()
        {
        }

        private void CreateNewWriter()
        {
            if (!Directory.Exists(filePath))
            { 
                Directory.CreateDirectory(filePath);
            }

            // The name is the local time in FILE_NAME_FORMAT plus the configured extension.
            currentFile = Path.Combine(filePath, DateTime.Now.ToString(FILE_NAME_FORMAT)+fileExtn);
            currentFile = GetUniqueFile(currentFile);
            // CreateNew refuses an existing file, so the name must still be free here.
            // FileShare.Read lets other processes read the log while it is open.
            FileStream fs = new FileStream(currentFile, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            // UTF-8 without a byte order mark, so the file starts directly with the first line's
            // text.
            writer = new StreamWriter(fs, new UTF8Encoding(false));

            // Pruning runs after the new file exists, so that file counts toward the limit.
            DeleteOldFiles();
        }

        private string GetUniqueFile(string defaultFile)
        {
            int i = 0;
            string file = defaultFile;
            string parentFolder = Path.GetDirectoryName(defaultFile);
            string filename = Path.GetFileNameWithoutExtension(defaultFile);
            string extn = Path.GetExtension(defaultFile);

            while (File.Exists(file))
            {
                // For example, if "name.csv" exists the next try is "name_1.csv", then
                // "name_2.csv", until one is free; the counter restarts on each call.
                file = Path.Combine(parentFolder, filename + "_" + (++i) + extn);
            }

            return file;
        }

        private void DeleteOldFiles()
        {
            try
            {
                // Counts every file with this extension in the folder, not only those named by
                // this writer.
                string[] fileEntries = Directory.GetFiles(filePath, "*" + fileExtn);
                if (fileEntries.Length > maxFileCount)
                {
                    // Sort the files in descending order , latest files come first
                    IComparer myComparer = new CompareFileByDate();
                    // Sorted newest first by creation time, so the files to remove sit at the end.
                    Array.Sort(fileEntries, myComparer);

                    // Index of the removable file ( Indexing starts from zero)
                    for (int fileIndex = fileEntries.Length - 1; fileIndex >= maxFileCount ; fileIndex--)
                    {
                        // For example, with a limit of 100 and 103 files, indices 102, 101 and 100
                        // are deleted and the 100 newest remain.
                        string fileName = fileEntries[fileIndex];
                        try
                        {
                            File.Delete(fileName);
                        }
                        catch (Exception e)
                        {
                            // A failed delete is logged, and the loop goes on to the next file.
                            InternalLogging("Failed to delete the file.", e, EventLogEntryType.Error);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                InternalLogging("Failed to delete old files.", ex, EventLogEntryType.Error);
            }
        }

        private static void InternalLogging(string errorMessage, Exception ex, EventLogEntryType type)
        {
            // Only the text is compared, so the same text with a different exception is still
            // suppressed.
            if (lastErrorMsg != errorMessage)
            {
                lastErrorMsg = errorMessage;
                EventLog.WriteEntry(EVENTLOG_ENTRY, errorMessage + ex.ToString(), type);
            }
        }

        /// <summary>
        /// Creates a single instance of the TextWriter.
        /// </summary>
        /// <param name="filePath">The folder where files are created</param>
        /// <param name="fileExtn">The file extension ( .csv or .txt or .xml)</param>
        /// <param name="maxFileSizeInMB">Maximum file size limit</param>
        /// <param name="txtFieldSeperator">Each field will be seperated using this delimitor</param>
        /// <param name="maxFileCount">Old files will be deleted when maximum file count is reached</param>
        /// <returns></returns>
        public static TextLogWriter GetInstance(string filePath, string fileExtn, int maxFileSizeInMB, string txtFieldSeperator, int maxFileCount)
        {
            // Double-checked locking; the second test stops two threads both building an instance,
            // and the instance is only published once its settings are in place.
            if (instance == null)
            {
                // Arguments are read only when the instance is first built; every later call
                // returns that instance unchanged.
                lock (writerLock)
                {
                    if (instance == null)
                    {
                        TextLogWriter newInstance = new TextLogWriter();
                        newInstance.filePath = filePath;
                        newInstance.fileExtn = fileExtn;
                        newInstance.txtFieldSeperator = txtFieldSeperator; 
                        if (maxFileSizeInMB > 0)
                        {
                            // For example, 5 gives 5,000,000 bytes, not 5 × 1,048,576.
                            newInstance.maxFileSize = maxFileSizeInMB * 1000 * 1000;
                        }
                        else
                        {
                            string errorMessage = "Invalid Maximum file size.";
                            Exception ex = new Exception("The Maximum file size shoud be greater than zero. Assigning the default value " + newInstance.maxFileSize);
                            InternalLogging(errorMessage, ex, EventLogEntryType.Information);
                        }

                        // A limit of 1 or less keeps the default of 100 and records an information
                        // entry.
                        if (maxFileCount > 1)
                        {
                            newInstance.maxFileCount = maxFileCount;
                        }
                        else
                        {
                            string errorMessage = "Invalid Maximum file count.";
                            Exception ex = new Exception("The Maximum file count shoud be greater than one. Assigning the default value " + newInstance.maxFileCount);
                            InternalLogging(errorMessage, ex, EventLogEntryType.Information);
                        }

                        instance = newInstance;
                    }
                }
            }
            return instance;

        }

        /// <summary>
        /// Writes the trace message to the , the application is configured to save the trace logs.
        /// </summary>
        /// <param name="traceMessage">TraceMessage to be logged</param>
        /// <returns>true if the message is successfully reported. False if the message cannot be logged.</returns>
        public bool WriteMessage(TraceMessage traceMessage)
        {
            bool result = false ;
            // Locks on the instance, which serializes writes and Dispose; GetInstance uses a
            // separate static lock.
            lock (this)
            {
                try
                {
                    // Null on first use and after a rollover or Dispose, which is when a new file
                    // starts.
                    if (this.writer == null)
                    {
                        CreateNewWriter();
                    }

                    // The fields, in order, are a quoted timestamp with milliseconds, the managed
                    // thread id, the quoted component, the level name, the quoted method name and
                    // the quoted text, joined by the configured separator.
                    this.writer.WriteLine(
                        "\"" + traceMessage.GeneratedDate.ToString("yyyy/MM/dd HH:mm:ss.fff") + "\"" + txtFieldSeperator +
                        Thread.CurrentThread.ManagedThreadId +txtFieldSeperator+
                        "\"" + traceMessage.Component + "\"" + txtFieldSeperator +
                        traceMessage.TraceLevel + txtFieldSeperator+
                        "\"" + traceMessage.MethodName + "\"" + txtFieldSeperator + 
                        "\"" + traceMessage.Message + "\""
                        );
                    
                    // Flushing first lets the file length below include this line.
                    this.writer.Flush();

                    FileInfo currentLog = new FileInfo(currentFile);
                    // The check runs after writing, so a file can pass the limit by one line. For
                    // example, with a 2,000,000-byte limit, a file at 1,999,950 bytes that takes
                    // an 80-byte line ends at 2,000,030 and is closed.
                    if (currentLog.Length >= maxFileSize)
                    {
                        writer.Close();
                        writer = null;
                    }

                    result = true;
                }
                catch (Exception e)
                {
                    // The writer is left as it was, so the next call reuses it if it is still
                    // open.
                    InternalLogging("Failed to write message.", e , EventLogEntryType.Error);
                    result = false;
                }
            }

            return result;
        }

        public void Dispose()
        {
            // Errors while closing are swallowed. The singleton stays usable, and the next write
            // opens a new file.
            lock (this)
            {
                try
                {
                    if (this.writer != null)
                    {
                        writer.Flush();
                        writer.Close();
                        writer.Dispose();
                        writer = null;
                    }
                }
                catch (Exception)
                {
                    // No need to log this
                }
            }
        }
    }

    /// <summary>
    /// Orders path strings by file creation time, newest first, for Array.Sort in DeleteOldFiles;
    /// each element must be a string.
    /// </summary>
    public class CompareFileByDate : IComparer
    {
        public int Compare(object file1, object file2)
        {
            FileInfo obj1 = new FileInfo((string)file1);
            FileInfo obj2 = new FileInfo((string)file2);
            // The arguments are swapped, so a later-created file1 gives a negative result and
            // sorts before file2.
            return DateTime.Compare(obj2.CreationTime, obj1.CreationTime);
        }
    }

}
