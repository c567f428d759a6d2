namespace ZenroLix.Logging.Logger
{
    using System;
    using System.IO;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using System.Reflection;

    using ZenroLix.Logging.Reporting;

    /// <summary>
    /// Object to hold run time configuration data from the config file.
    /// </summary>
    [Serializable]
    [XmlRoot("LoggingConfig", Namespace = "", IsNullable = false)]
    public struct LoggingConfig
    {
        /// <summary>
        /// User Version number
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Gets and sets Reporting Assembly
        /// </summary>
        public ReportingAssembly ReportingAssembly { get; set; }

        /// <summary>
        /// Gets and Sets Default Log Level
        /// </summary>
        public LogLevel DefaultLogLevel { get; set; }
    }

    /// <summary>
    /// Asssembly information to report on the Data Source Plug in
    /// </summary>
    [Serializable]
    [XmlRoot("ReportingAssembly", Namespace = "", IsNullable = false)]
    public struct ReportingAssembly
    {
        /// <summary>
        /// Gets and Sets the Path
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Gets and Sets Assembly name
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Type implementing IReporting
        /// </summary>
        public string Type { get; set; }
    }

    /// <summary>
    ///  Class to load and save the logging configuration.
    /// </summary>
    public class LoggingConfigurationManager
    {
        #region Definitions
        /// <summary>
        ///  Name of the Schema file.
        /// </summary>
        private const string schemaFileName = "ZenroLix.Logging.xsd";
        #endregion

        #region Member Variables
        /// <summary>
        /// Xml Error Message found during validation.
        /// </summary>
        private static string errorMessage = string.Empty;

        /// <summary>
        ///  A Logging Configuration
        /// </summary>
        private static LoggingConfig config = new LoggingConfig();

        /// <summary>
        ///  Path to the XML configuration file.
        /// </summary>
        private static string xmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZenroLix.Logging.xml");

        /// <summary>
        /// Object for locking
        /// </summary>
        private static readonly object lockConfig = new object();
        #endregion

        /// <summary>
        ///  Gets the Logging Configuration
        /// </summary>
        public static LoggingConfig Configuration
        {
            get
            {
                // A null Version is the marker for "not loaded yet", so a file whose Version
                // element is absent is re-read on every access.
                if (config.Version == null)
                {
                    Deserialize(false);
                }

                return config;
            }
        }

        #region Public Methods
        /// <summary>
        /// Validate the config file for corruption
        /// </summary>
        /// <param name="message">Error Message if Bad XML file</param>
        /// <returns>bool true if valid</returns>
        public static bool Validate(out string message)
        {
            // errorMessage is static and appended to by the callback; Validate clears it first.
            Validate();
            message = errorMessage;
            // Valid only when no schema event was raised; an empty string and null both count as
            // valid.
            return string.IsNullOrEmpty(errorMessage);
        }

        /// <summary>
        /// Serialize the given instance of LoggingConfig to the given Config XMLfile.
        /// </summary>
        public static void Serialize()
        {
            // Nothing is written until a configuration has been loaded, so an unloaded default
            // struct never overwrites the file.
            if (config.Version != null)
            {
                lock (lockConfig)
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(LoggingConfig));
                    StreamWriter configFile = new StreamWriter(xmlPath);
                    // Writing the file raises the watcher in Process, which reloads it about a
                    // second later.
                    xmlSerializer.Serialize(configFile, config);
                    configFile.Close();
                }
            }
        }

        /// <summary>
        ///  Deserialize the config from xml to object
        /// </summary>
        /// <param name="isLoaded">if config object has already been serialized</param>
        public static void Deserialize(bool isLoaded)
        {
            lock (lockConfig)
            {
                // A reload after a file change only takes DefaultLogLevel from the file once a
                // configuration is held; path, file name, type and version keep their in-memory
                // values.
                if (isLoaded)
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(LoggingConfig));
                    TextReader configFile = new StreamReader(xmlPath);
                    LoggingConfig tempConfig;
                    try
                    {
                        tempConfig = (LoggingConfig)xmlSerializer.Deserialize(configFile);
                    }
                    finally
                    {
                        configFile.Close();
                    }
               
                    if (config.Version != null)
                    {
                        if (config.DefaultLogLevel != tempConfig.DefaultLogLevel)
                        {
                            config.DefaultLogLevel = tempConfig.DefaultLogLevel;
                        }
                    }
                    else
                    {
                        // No configuration held yet, so the whole file is taken as it is.
                        config = tempConfig;
                    }
                }
                else
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(LoggingConfig));
                    TextReader configFile = new StreamReader(xmlPath);
                    // A first load replaces every field; a missing file or bad XML throws from
                    // here to the caller.
                    try
                    {
                        config = (LoggingConfig)xmlSerializer.Deserialize(configFile);
                    }
                    finally
                    {
                        configFile.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Save the version number
        /// </summary>
        /// <param name="version">Version Number</param>
        public static void SaveVersion(string version)
        {
            // Reading Configuration forces a load first, so the guard only skips when the file
            // gives no Version.
            if (Configuration.Version != null)
            {
                // config is a struct field, so it is assigned directly; changing the copy returned
                // by Configuration would be lost.
                config.Version = version;
                Serialize();
            }
        }

        /// <summary>
        ///  Set an LogLevel into the config file.
        /// </summary>
        /// <param name="level">LogLevel to be stored.</param>
        public static void SaveLogLevel(LogLevel level)
        {
            if (Configuration.Version != null)
            {
                // Change the config.
                config.DefaultLogLevel = level;

                // Serialise the changed config to the xml file.
                Serialize();
            }
        }

        /// <summary>
        ///  Set an String LogLevel into the config file.
        /// </summary>
        /// <param name="level">String LogLevel to be Saved</param>
        public static void SaveLogLevelWithString(string level)
        {
            if (Configuration.Version != null)
            {
                // Case-insensitive and trimmed, so " warning " gives LogLevel.Warning; an unknown
                // name or null throws before anything is saved.
                config.DefaultLogLevel = (LogLevel)Enum.Parse(typeof(LogLevel), level.Trim(), true);
                Serialize();
            }
        }

        /// <summary>
        ///  Set an Reporting Assembly Details into the config file.
        /// </summary>
        /// <param name="details">ReportingAssembly details to be stored.</param>
        public static void SaveReportingAssembly(ReportingAssembly details)
        {
            if (Configuration.Version != null)
            {
                // Change the config.
                config.ReportingAssembly = details;

                // Serialise the changed config to the xml file.
                Serialize();
            }
        }

        /// <summary>
        /// Set an Reporting Assembly Path into the config file.
        /// </summary>
        /// <param name="path">ReportingAssembly Path to be stored.</param>
        public static void SaveReportingAssemblyPath(string path)
        {
            if (Configuration.Version != null)
            {
                // A fresh struct is filled from the current values so only Path changes, then the
                // whole group is saved.
                ReportingAssembly details = new ReportingAssembly();

                // Change the config.
                details.Path = path;
                details.FileName = config.ReportingAssembly.FileName;
                details.Type = config.ReportingAssembly.Type;
                SaveReportingAssembly(details);
            }
        }

        /// <summary>
        /// Set an Reporting Assembly Path into the config file.
        /// </summary>
        /// <param name="path">ReportingAssembly Path to be stored</param>
        /// <param name="fileName">ReportingAssembly Assembly FileName</param>
        /// <param name="type">ReportingAssembly ReportingType</param>
        public static void SaveReportingAssembly(string path, string fileName, string type)
        {
            if (Configuration.Version != null)
            {
                // Change the config.
                SaveReportingAssembly(new ReportingAssembly() { Path = path, FileName = fileName, Type = type });
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Validate the config file.
        /// </summary>
        private static void Validate()
        {
            // Cleared first so errors from an earlier run do not stay in this result.
            errorMessage = string.Empty;
            // Validate the configuration file with an embedded schema
            XmlSchemaSet schema = new XmlSchemaSet();
            XmlReader schemaFile = null;
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            // The resource name is the assembly name plus the schema file name, e.g.
            // "MyAsm.ZenroLix.Logging.xsd".
            string resourceName = executingAssembly.GetName().Name + "." + schemaFileName;
            Stream configXsdFileStream = executingAssembly.GetManifestResourceStream(resourceName);

            if (configXsdFileStream != null)
            {
                schemaFile = XmlReader.Create(configXsdFileStream);
            }

            // The schema is added under the empty target namespace, which matches the empty
            // namespace on the XmlRoot attributes.
            schema.Add(string.Empty, schemaFile);

            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ValidationType = ValidationType.Schema;
            settings.Schemas = schema;
            settings.ValidationEventHandler += new ValidationEventHandler(ValidationCallBack);

            XmlReader configFile = XmlReader.Create(xmlPath, settings);

            // The loop body is empty because reading alone triggers validation; problems arrive
            // through ValidationCallBack, not as return values.
            try
            {
                // Read the XML document until EOF and catch schema violations.
                do
                {
                }
                while (configFile.Read());
            }
            finally
            {
                configFile.Close();
                if (configXsdFileStream != null)
                {
                    schemaFile.Close();
                    configXsdFileStream.Close();
                }
            }
        }

        /// <summary>
        /// Provides Call Back for Xml Error Message.
        /// </summary>
        /// <param name="sender">Validation sender</param>
        /// <param name="e">Validation event arguments</param>
        private static void ValidationCallBack(object sender, ValidationEventArgs e)
        {
            // Messages are joined with a trailing space, e.g. "A. B. ".
            errorMessage += e.Exception.Message + " ";
        }
        #endregion
    }
}
