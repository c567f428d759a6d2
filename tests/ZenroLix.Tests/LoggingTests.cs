/*
 * Tests the process-wide logger, its two XML settings files and the log files it writes, all
 * through the shared fixture that points logging at a test folder. Each test either writes
 * messages and reads the current log file back, or saves settings and checks them by loading the
 * XML with XDocument. Settings changes reach the running logger through a file watcher, so checks
 * that depend on them poll with WaitFor. Tests that change saved settings restore them in finally
 * blocks so that later tests see the fixture's configuration. The shared Process object's private
 * counter is read through reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Xunit;
using ZenroLix.Logging.Logger;
using ZenroLix.Logging.Reporting;
using ZenroLix.UnifyCSVExtractionTool.Common;

namespace ZenroLix.Tests
{
    /// <summary>
    /// Joins the collection that shares one LoggingFixture, so every test here uses the same open
    /// Logger and test log folder.
    /// </summary>
    [Collection("Process")]
    public class LoggingTests
    {
        /// <summary>
        /// The tests overwrite these settings files directly and load them to check what each Save
        /// call wrote.
        /// </summary>
        private static readonly string LoggingXml = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZenroLix.Logging.xml");
        private static readonly string ReportingXml = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZenroLix.Reporting.xml");
        private readonly LoggingFixture fixture;

        public LoggingTests(LoggingFixture fixture)
        {
            this.fixture = fixture;
        }

        private static string[] ReadLog()
        {
            // FileShare.ReadWrite lets the read open the file while the logger's writer still
            // holds it.
            using (StreamReader reader = new StreamReader(new FileStream(ReportingConfigManager.GetCurrentLogFile(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // RemoveEmptyEntries drops the empty piece after the final newline, so each
                // element is one written line.
                return reader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        private static bool IsWritten(string message)
        {
            // This is a substring match, so callers put a fresh GUID in each message to avoid
            // matching lines left by other tests.
            return ReadLog().Any(line => line.Contains(message));
        }

        [Fact]
        public void Logging_WritesOneLinePerMessageFromTheDefaultLevelUp()
        {
            // The "N" format gives 32 hex digits with no hyphens, so the id cannot add commas or
            // dashes to a CSV field.
            string id = Guid.NewGuid().ToString("N");
            Assert.True(fixture.Logger.Log("Zoë " + id));
            Assert.True(fixture.Logger.Info("info " + id));
            Assert.True(fixture.Logger.Warning("warning " + id));
            Assert.True(fixture.Logger.Error("error " + id, new InvalidOperationException("broken " + id)));
            Assert.True(fixture.Logger.Fatal("fatal " + id));

            string[] lines = ReadLog().Where(line => line.Contains(id)).ToArray();
            // Four of the five calls reach the file: first the Log call's line at INFO, then the
            // warning, error and fatal lines in call order.
            Assert.Equal(4, lines.Length);
            // The message holds no comma, so a plain split works. Field 0 is the quoted timestamp,
            // field 1 is not checked, and fields 2 to 5 are the quoted logger name, the bare
            // level, the quoted method name and the quoted message.
            string[] fields = lines[0].Split(',');
            // ParseExact throws if the timestamp has any other layout, and that fails the test.
            DateTime.ParseExact(fields[0].Trim('"'), "yyyy/MM/dd HH:mm:ss.fff", null);
            Assert.Equal(new[] { "\"Tests\"", "INFO", "\"Logging_WritesOneLinePerMessageFromTheDefaultLevelUp\"", "\"Zoë " + id + "\"" }, fields.Skip(2));
            Assert.Equal("WARN", lines[1].Split(',')[3]);
            Assert.Equal("ERROR", lines[2].Split(',')[3]);
            // The exception is appended to the message after " - " as its type name and text.
            Assert.Contains("error " + id + " - System.InvalidOperationException: broken " + id, lines[2]);
            Assert.Equal("FATAL", lines[3].Split(',')[3]);
        }

        [Fact]
        public void LogLevel_SavedLevelReachesTheRunningProcess()
        {
            try
            {
                // The padded lower-case name is saved as "Warning", so the name is trimmed and
                // matched without regard to case.
                LoggingConfigurationManager.SaveLogLevelWithString(" warning ");
                Assert.Equal("Warning", XDocument.Load(LoggingXml).Root.Element("DefaultLogLevel").Value);
                Assert.Equal("Warning", fixture.Logger.GetDefaultLoggingLevel());
                // The watcher applies the new level only after a delay. Each probe is sent at the
                // default level until one no longer appears, and a fresh GUID per probe keeps an
                // earlier probe from matching.
                Assert.True(LoggingFixture.WaitFor(() => { string p = "probe " + Guid.NewGuid(); fixture.Logger.Log(p); return !IsWritten(p); }));
                string id = Guid.NewGuid().ToString();
                fixture.Logger.Warning(id);
                Assert.True(IsWritten(id));

                // An unknown level name throws and leaves the saved level as it was.
                Assert.ThrowsAny<ArgumentException>(() => LoggingConfigurationManager.SaveLogLevelWithString("Loud"));
                Assert.Equal("Warning", XDocument.Load(LoggingXml).Root.Element("DefaultLogLevel").Value);
            }
            finally
            {
                LoggingConfigurationManager.SaveLogLevel(Logging.Logger.LogLevel.Info);
                // Waits until default-level messages are written again, so later tests start at
                // Info.
                Assert.True(LoggingFixture.WaitFor(() => { string p = "probe " + Guid.NewGuid(); fixture.Logger.Log(p); return IsWritten(p); }));
            }
        }
        [Fact]
        public void ReportingAssembly_SavedPlugInIsLoadedAgain()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string fileName = "ZenroLix.Logging.Reporting.dll";
            string type = "ZenroLix.Logging.Reporting.Reporting";
            try
            {
                LoggingConfigurationManager.SaveVersion("2.0");
                // Saves a plug-in entry whose type name is TraceMessage. The next check shows that
                // InitializeReporting refuses it.
                LoggingConfigurationManager.SaveReportingAssembly(folder, fileName, "ZenroLix.Logging.Reporting.TraceMessage");
                XElement saved = XDocument.Load(LoggingXml).Root;
                Assert.Equal("2.0", saved.Element("Version").Value);
                Assert.Equal("ZenroLix.Logging.Reporting.TraceMessage", saved.Element("ReportingAssembly").Element("Type").Value);
                Assert.True(LoggingFixture.WaitFor(() => !fixture.Logger.InitializeReporting()));

                // The object overload saves all three parts, here with a file that does not exist.
                LoggingConfigurationManager.SaveReportingAssembly(new ReportingAssembly { Path = folder, FileName = "Missing.dll", Type = type });
                Assert.Equal("Missing.dll", XDocument.Load(LoggingXml).Root.Element("ReportingAssembly").Element("FileName").Value);
                Assert.True(LoggingFixture.WaitFor(() => !fixture.Logger.InitializeReporting()));

                // Saves a wrong folder first. SaveReportingAssemblyPath then replaces only the
                // path, and success shows the file name and type were kept.
                LoggingConfigurationManager.SaveReportingAssembly(new ReportingAssembly { Path = Path.Combine(folder, "elsewhere"), FileName = fileName, Type = type });
                LoggingConfigurationManager.SaveReportingAssemblyPath(folder);
                Assert.Equal(folder, XDocument.Load(LoggingXml).Root.Element("ReportingAssembly").Element("Path").Value);
                Assert.True(LoggingFixture.WaitFor(() => fixture.Logger.InitializeReporting()));
            }
            finally
            {
                LoggingConfigurationManager.SaveVersion("1.0.0.0");
                LoggingConfigurationManager.SaveReportingAssembly(folder, fileName, type);
                // Puts back the working plug-in and waits until reporting loads it again.
                Assert.True(LoggingFixture.WaitFor(() => fixture.Logger.InitializeReporting()));
            }
        }

        [Fact]
        public void Validate_AcceptsTheShippedFilesAndRejectsBrokenOnes()
        {
            string message;
            // The shipped files pass validation with an empty message.
            Assert.True(LoggingConfigurationManager.Validate(out message));
            Assert.Equal(string.Empty, message);
            Assert.True(ReportingConfigManager.Validate(out message));
            Assert.Equal(string.Empty, message);

            // The original text is kept so that the finally block can restore both files exactly.
            string logging = File.ReadAllText(LoggingXml);
            string reporting = File.ReadAllText(ReportingXml);
            try
            {
                // An element the serializer skips, so the watching Process still reads the file.
                Write(LoggingXml, logging.Replace("</LoggingConfig>", "<Colour>Red</Colour></LoggingConfig>"));
                Assert.False(LoggingConfigurationManager.Validate(out message));
                Assert.Contains("Colour", message);

                // An enum value that FileType does not define fails validation, and the message
                // names the value.
                Write(ReportingXml, reporting.Replace("<FileType>CSV</FileType>", "<FileType>PDF</FileType>"));
                Assert.False(ReportingConfigManager.Validate(out message));
                Assert.Contains("PDF", message);
            }
            finally
            {
                Write(LoggingXml, logging);
                Write(ReportingXml, reporting);
            }
            // Confirms that the restored logging file validates again.
            Assert.True(LoggingConfigurationManager.Validate(out message));
            Assert.Equal(string.Empty, message);
        }

        /// <summary>
        /// Writes a config file, retried while the watching Process still reads it after an earlier save.
        /// </summary>
        private static void Write(string path, string text)
        {
            // WaitFor retries every 100 ms up to 100 times, so a write blocked by an IOException
            // has about ten seconds to succeed.
            Assert.True(LoggingFixture.WaitFor(() => { try { File.WriteAllText(path, text); return true; } catch (IOException) { return false; } }));
        }

        private static int ObjectCount()
        {
            // Reads the private static ObjectCount of the Process type through reflection. A
            // renamed type or field makes GetType or GetField return null, and the test then
            // throws.
            return (int)typeof(Logger).Assembly.GetType("ZenroLix.Logging.Logger.Process").GetField("ObjectCount", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        [Fact]
        public void Loggers_OpenedAndClosedOnSeveralThreadsLeaveTheSharedCountAsItWas()
        {
            int before = ObjectCount();
            // Four threads each create and dispose a Logger a million times. A lost increment or
            // decrement on the shared count would leave it changed.
            Thread[] threads = Enumerable.Range(0, 4).Select(i => new Thread(() =>
            {
                for (int j = 0; j < 1000000; j++)
                {
                    new Logger("Tests").Dispose();
                }
            })).ToArray();
            Array.ForEach(threads, t => t.Start());
            Array.ForEach(threads, t => t.Join());
            Assert.Equal(before, ObjectCount());
        }

        [Fact]
        public void ToolLogger_HoldsTheSharedProcessUntilDisposeLog()
        {
            // Releases any logger LogUtility already holds, so the count below starts without it.
            LogUtility.DisposeLog();
            int before = ObjectCount();
            Assert.True(LogUtility.Logger.Info("tool"));
            // The first use of LogUtility.Logger creates one Logger and raises the shared count by
            // exactly one until DisposeLog.
            Assert.Equal(before + 1, ObjectCount());
            LogUtility.DisposeLog();
            Assert.Equal(before, ObjectCount());
        }

        [Fact]
        public void ReportingSettings_AreSavedAndNameTheCurrentLogFile()
        {
            // These are the fixture's saved settings. They are kept so the finally block can
            // restore them.
            TraceLogConfig testConfig = ReportingConfigManager.ReadTraceLogConfig();
            Assert.Equal(fixture.LogFolder, testConfig.FileConfiguration.FilePath);
            Assert.Equal(LoggingFixture.MaxFileSize, testConfig.FileConfiguration.MaxFileSize);

            // Writes a line so that the test folder has a current file.
            fixture.Logger.Log("current");
            string current = ReportingConfigManager.GetCurrentLogFile();
            Assert.Equal(fixture.LogFolder, Path.GetDirectoryName(current));
            // The current log file is the most recently written file in the folder.
            Assert.Equal(Directory.GetFiles(fixture.LogFolder).OrderByDescending(f => new FileInfo(f).LastWriteTime).First(), current);

            // The new folder sits under the log folder, so the top-level GetFiles call above does
            // not list its contents.
            string emptyFolder = Path.Combine(fixture.LogFolder, "empty");
            Directory.CreateDirectory(emptyFolder);
            try
            {
                ReportingConfigManager.SaveVersion("2.0");
                ReportingConfigManager.SaveTraceLogConfig(new TraceLogConfig
                {
                    FileType = FileType.TXT,
                    FileConfiguration = new FileConfiguration { FilePath = emptyFolder, MaxFileSize = 5, MaxFileCount = 7 }
                });
                XElement saved = XDocument.Load(ReportingXml).Root;
                Assert.Equal("2.0", saved.Element("Version").Value);
                Assert.Equal("TXT", saved.Element("TraceLog").Element("FileType").Value);
                Assert.Equal("7", saved.Element("TraceLog").Element("FileConfiguration").Element("MaxFileCount").Value);
                // With the path pointing at a folder that has no files, GetCurrentLogFile gives an
                // empty string.
                Assert.Equal(string.Empty, ReportingConfigManager.GetCurrentLogFile());
            }
            finally
            {
                ReportingConfigManager.SaveVersion("1.0.0.0");
                ReportingConfigManager.SaveTraceLogConfig(testConfig);
            }
        }

        /// <summary>
        /// Writes large messages until the writer moves on to a new file; gives the file it left.
        /// </summary>
        private string RollOver()
        {
            string first = ReportingConfigManager.GetCurrentLogFile();
            string message = new string('x', 300 * 1000);
            while (ReportingConfigManager.GetCurrentLogFile() == first)
            {
                Assert.True(fixture.Logger.Log(message));
            }
            return first;
        }

        [Fact]
        public void Rollover_AFullFileIsClosedAndTheNextMessageOpensANewOne()
        {
            // Logs first so that RollOver starts from a real file and not from an empty name.
            fixture.Logger.Log("start");
            string full = RollOver();

            // A file is left only after it has reached the limit, never before.
            Assert.True(new FileInfo(full).Length >= LoggingFixture.MaxFileSize * 1000 * 1000);
            string[] lines = ReadLog();
            // The new file holds one line: the message that found the old file full.
            Assert.Single(lines);
        }

        [Fact]
        public void Rollover_PastMaxFileCountTheOldestFilesAreDeleted()
        {
            fixture.Logger.Log("start");
            // Rolls over until a deletion is seen. A deletion shows as a count that grows by less
            // than one file per rollover.
            int count = Directory.GetFiles(fixture.LogFolder, "*.csv").Length;
            while (count <= LoggingFixture.MaxFileCount)
            {
                string[] before = Directory.GetFiles(fixture.LogFolder, "*.csv");
                RollOver();
                string[] after = Directory.GetFiles(fixture.LogFolder, "*.csv");
                if (after.Length < before.Length + 1)
                {
                    // The new file made one too many: DeleteOldFiles keeps MaxFileCount files, the
                    // newest, the current one among them.
                    Assert.Equal(LoggingFixture.MaxFileCount, after.Length);
                    Assert.Contains(ReportingConfigManager.GetCurrentLogFile(), after);
                    // The newest file from before the rollover is among those kept, so the oldest
                    // ones were removed.
                    string newestBefore = before.OrderByDescending(f => new FileInfo(f).LastWriteTime).First();
                    Assert.Contains(newestBefore, after);
                    return;
                }
                count = after.Length;
            }
            // The count passed MaxFileCount and no rollover ever removed a file.
            Assert.Fail("no file was deleted");
        }

        /// <summary>
        /// A ReportMessage subclass that is not a TraceMessage.
        /// </summary>
        private class AuditMessage : ReportMessage
        {
            public AuditMessage() : base("Tests", "Audit")
            {
            }
        }

        [Fact]
        public void Report_RejectsAMessageThatIsNotATraceMessage()
        {
            // Reporting.Report returns false for a message of the wrong kind; it does not throw.
            Assert.False(new Reporting().Report(new AuditMessage()));
        }
    }
}
