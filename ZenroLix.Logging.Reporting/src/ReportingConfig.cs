/*
 * XML-serializable structs describe the reporting settings, and ReportingConfigManager loads them
 * from ZenroLix.Reporting.xml in the application base directory into one static cached copy. A
 * null Version marks that copy as not loaded, so Configuration deserializes the file whenever
 * Version is null. The save methods change one field on the cached copy and rewrite the whole file
 * through Serialize; they do nothing if the loaded file has no Version. Validate checks the same
 * file against a schema embedded in the assembly, and GetCurrentLogFile finds the newest log file
 * in the configured folder.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Reflection;



namespace ZenroLix.Logging.Reporting
{
    [XmlRoot("ReportingConfig", Namespace = "", IsNullable = false)]
    [Serializable]
    public struct ReportingConfig
    {
        /// <summary>
        /// Also serves as the loaded marker, so a file without a Version element is read again on
        /// every Configuration access.
        /// </summary>
        public string Version { get; set; }
        public TraceLogConfig TraceLog { get; set; }
    }

    [XmlRoot("TraceLog", Namespace = "", IsNullable = false)]
    [Serializable]
    public struct TraceLogConfig
    {
        public FileType FileType { get; set; }
        public FileConfiguration FileConfiguration { get; set; }
    }

    [XmlRoot("FileConfiguration", Namespace = "", IsNullable = false)]
    [Serializable]
    public struct FileConfiguration
    {
        /// <summary>
        /// When empty, Reporting writes to a LogFiles folder under the base directory.
        /// </summary>
        public string FilePath { get; set; }
        /// <summary>
        /// TextLogWriter reads this as millions of bytes, so 2 means 2,000,000. Zero or less falls
        /// back to its 2,000,000-byte default.
        /// </summary>
        public int MaxFileSize { get; set; }
        /// <summary>
        /// Values of 1 or less fall back to the writer's default of 100 files.
        /// </summary>
        public int MaxFileCount { get; set; }
    }

    public class ReportingConfigManager
    {
        /// <summary>
        /// Resource name is prefixed with the assembly name at lookup, giving
        /// "&lt;AssemblyName&gt;.ZenroLix.Reporting.xsd".
        /// </summary>
        private const string schemaFileName = "ZenroLix.Reporting.xsd";
        /// <summary>
        /// Filled by ValidationCallBack and cleared at the start of each private Validate run.
        /// </summary>
        private static string errorMessage = string.Empty;
        /// <summary>
        /// Fixed when the type initializes; loading, saving and validation all use this path.
        /// </summary>
        private static string xmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZenroLix.Reporting.xml");
        private static ReportingConfig config;
        private static readonly object lockConfig = new object();

        /// <summary>
        /// Gets the ReportingConfig object.
        /// </summary>
        public static ReportingConfig Configuration
        {
            get
            {
                // Deserialize lets reader and serializer exceptions through, so a missing or
                // malformed file surfaces here to the caller.
                if (config.Version == null)
                {
                    Deserialize();
                }

                return config;
            }
        }

        /// <summary>
        /// Validates the xml file [ZenroLix.Reporting.xml] based on its schema [ZenroLix.Reporting.xsd]
        /// </summary>
        /// <param name="message">If the file is valid, the operation is success and message is empty.
        /// If valildataion fails, message will contain the relevant errors.</param>
        /// <returns>TRUE if validation is passed. FALSE if Validation fails</returns>
        public static bool Validate(out string message)
        {
            // The private overload does the work, and its collected messages become the out value.
            // An empty string means the file passed.
            Validate();
            message = errorMessage;

            return string.IsNullOrEmpty(errorMessage);
        }

        /// <summary>
        /// Saves the current config object in the xml file.
        /// </summary>
        public static void Serialize()
        {
            // Skipping when nothing is loaded keeps a default, empty struct from overwriting the
            // file.
            if (config.Version == null)
            {
                
                return;
            }

            lock (lockConfig)
            {
                XmlSerializer s = new XmlSerializer(typeof(ReportingConfig));
                // This StreamWriter constructor replaces any existing file contents.
                StreamWriter w = new StreamWriter(xmlPath);
                s.Serialize(w, config);
                w.Close();
            }
        }

        /// <summary>
        /// Converts the xml file to a ReportingConfig Object
        /// </summary>
        public static void Deserialize()
        {
            lock (lockConfig)
            {
                XmlSerializer s = new XmlSerializer(typeof(ReportingConfig));
                TextReader r = new StreamReader(xmlPath);
                try
                {
                    config = (ReportingConfig)s.Deserialize(r);
                }
                finally
                {
                    r.Close();
                }
           }
        }

        /// <summary>
        /// Saves the version number
        /// </summary>
        /// <param name="version">Version Number</param>
        public static void SaveVersion(string version)
        {
            // Reading Configuration loads the file first if needed, and the save goes ahead only
            // when the loaded file has a Version.
            if (Configuration.Version == null)
            {
                return;
            }

            config.Version = version;
            Serialize();
        }

        /// <summary>
        /// Reads the TraceLogConfig
        /// </summary>
        /// <returns></returns>
        public static TraceLogConfig ReadTraceLogConfig()
        {
            return Configuration.TraceLog;
        }

        /// <summary>
        /// Saves the Trace Log Configuration
        /// </summary>
        /// <param name="traceLog">Trace Log Configuration</param>
        public static void SaveTraceLogConfig(TraceLogConfig traceLog)
        {
            // Same guard as SaveVersion. The copy cached in Reporting's static field is not
            // updated.
            if (Configuration.Version == null)
            {
                return;
            }

            config.TraceLog = traceLog;
            Serialize();
        }

        /// <summary>
        /// Returns an empty string when no folder is configured, when the folder does not exist, or
        /// when it holds no matching file. Unlike Reporting, it does not fall back to the LogFiles
        /// folder.
        /// </summary>
        public static string GetCurrentLogFile()
        {
            TraceLogConfig currentTraceLogConfig = ReportingConfigManager.Configuration.TraceLog;
            string folderPath = currentTraceLogConfig.FileConfiguration.FilePath;
            if (string.IsNullOrEmpty(folderPath))
            {
                return string.Empty;
            }

            if (!Directory.Exists(folderPath))
            {
                return string.Empty;
            }

            string fileExtn = Reporting.CSV_FileExtension;
            if (currentTraceLogConfig.FileType == FileType.TXT)
            {
                fileExtn = Reporting.TXT_FileExtension;
            }

            // Get the current log file
            DirectoryInfo diLog = new DirectoryInfo(folderPath);
            // The pattern matches names built from TextLogWriter's dd-MM-yyyy_HH.mm.ss format. The
            // trailing wildcard also admits the _1 and _2 suffixes added to avoid name clashes.
            FileInfo[] fi = diLog.GetFiles("??-??-????_??.??.??*" + fileExtn, SearchOption.TopDirectoryOnly);

            if (fi.Length > 0)
            {
                // Newest is judged by last write time, which picks the file still being appended
                // to.
                FileInfo logFile = fi.OrderByDescending(f => f.LastWriteTime).First();
                return logFile.FullName;
            }

            return string.Empty;
        }

        private static void Validate()
        {
            errorMessage = string.Empty;
            XmlSchemaSet sc = new XmlSchemaSet();
            XmlReader xsdReader = null;

            // Read the XSD file as an embedded resource
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            string name = string.Format("{0}.{1}", executingAssembly.GetName().Name, schemaFileName);
            Stream resourceStream = executingAssembly.GetManifestResourceStream(name);
            // xsdReader stays null when no resource has the expected name.
            if (resourceStream != null)
            {
                xsdReader = XmlReader.Create(resourceStream);
            }

            sc.Add("", xsdReader);
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ValidationType = ValidationType.Schema;
            settings.Schemas = sc;
            settings.ValidationEventHandler += new ValidationEventHandler(ValidationCallBack);
            XmlReader reader = XmlReader.Create(xmlPath, settings);

            // Reading to the end drives validation. With a handler attached, schema errors go to
            // ValidationCallBack instead of ending the read, while malformed XML still throws.
            try
            {
                while (reader.Read());
            }
            finally
            {
                reader.Close();
                if (resourceStream != null)
                {
                    // xsdReader exists only when the resource was found, so both are closed under
                    // the same test.
                    xsdReader.Close();
                    resourceStream.Close();
                }
            }
        }

        private static void ValidationCallBack(object sender, ValidationEventArgs e)
        {
            // Each message gets a trailing space, so several errors collect into one string.
            errorMessage += e.Exception.Message + " ";
        }
    }
}
