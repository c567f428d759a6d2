namespace ZenroLix.Logging.Logger
{
    /// <summary>
    /// Levels a caller logs at, lowest first, so a lower default lets more through. From Debug on,
    /// each level sits one place above its Reporting name (LOG, INFO, WARN, ERROR, FATAL); Trace
    /// shares LOG with Debug.
    /// </summary>
    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warning,
        Error,
        Fatal
    }
}
