/*
 * Holds shared constants for directory queries and a process-wide logger. ADConstants supplies
 * attribute names, plus LDAP path and search filter strings that take {0} placeholders for
 * string.Format. LogUtility keeps its state in static fields: the log file name, the single logger
 * instance, and a lock object. Call SetLogFileName, then use Logger, and call DisposeLog when
 * finished with it.
 */
using ZenroLix.Logging.Logger;

namespace ZenroLix.UnifyCSVExtractionTool.Common
{
    public class ADConstants
    {
        public const string AttrCanonicalName = "canonicalName";
        public const string AttrConfigurationNamingContext = "configurationNamingContext";
        public const string AttrDefaultNamingContext = "defaultNamingContext";
        public const string AttrDisplayName = "displayName";
        public const string AttrDistinguishedName = "distinguishedName";
        public const string AttrDNSRoot = "dnsRoot";
        public const string AttrLDAPDisplayName = "lDAPDisplayName";
        public const string AttrName = "name";
        public const string AttrNamingContextName = "nCName";
        public const string AttrPossSuperiors = "possSuperiors";
        public const string AttrSamAccountName = "sAMAccountName";
        public const string AttrSchemaNamingContext = "schemaNamingContext";
        public const string AttrShowAdvanceView = "showInAdvancedViewOnly";
        public const string AttrSystemPossSuperiors = "systemPossSuperiors";

        // LDAP and Searcher strings
        public const string LDAPRootPath = @"LDAP://{0}";
        public const string LDAPRootDSE = @"LDAP://RootDSE";
        /// <summary>
        /// The {0} placeholder takes a naming context DN, and dnsRoot=* matches only crossRef
        /// entries that have a dnsRoot value.
        /// </summary>
        public const string SrchDNSDomain = @"(&(objectClass=crossRef)(nCName={0})(dnsRoot=*))";
        public const string SrchObjectClass = @"(objectClass={0})";
        public const string SrchNonDomainGroups = @"(&(objectClass=group)(!(groupType:1.2.840.113556.1.4.803:=2147483652)))";
    }

    /// <summary>
    /// Lazily creates one shared logger under double-checked locking; SetLogFileName only takes
    /// effect if it is called before the first use of Logger.
    /// </summary>
    public static class LogUtility
    {
        private static string logFileName = "RM Unify CSV Extraction Tool";
        private static ILogger logger = null;
        private static object lockObj = new object();
        public static void SetLogFileName(string logfile)
        {
            // This does not rename an existing logger; the name is read only when the next
            // instance is created.
            logFileName = logfile;
        }

        public static ILogger Logger
        {
            get
            {
                // The unlocked check skips the lock once the logger exists. The check inside the
                // lock stops two threads that both saw null from creating two loggers.
                if (logger == null)
                    lock (lockObj)
                    {
                        if (logger == null)
                        {
                            // Kept open until DisposeLog.
                            logger = new Logger(logFileName);
                        }
                    }

                return logger;
            }
        }

        /// <summary>
        /// After this call the next use of Logger creates a new instance.
        /// </summary>
        public static void DisposeLog()
        {
            if (logger != null)
                lock (lockObj)
                {
                    // The check is repeated under the lock, so two concurrent calls dispose the
                    // logger only once.
                    if (logger != null)
                    {
                        logger.Dispose();
                        logger = null;
                    }
                }
        }
    }
}
