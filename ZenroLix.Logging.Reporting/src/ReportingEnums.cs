/*
 * Message kinds, trace severities, change kinds and log file formats; Reporting writes only Trace
 * messages and treats DB like CSV.
 */
namespace ZenroLix.Logging.Reporting
{
    public enum ReportMessageType
    {
        Trace,
        Audit,
        Custom
    }

    public enum LogLevel { LOG, INFO, WARN, ERROR, FATAL, NONE }

    public enum ActionType
    {
        Create,
        Update,
        Delete,
        Disable,
        Unknown
    }

    public enum FileType
    {
        CSV,
        TXT,
        DB
    }
}
