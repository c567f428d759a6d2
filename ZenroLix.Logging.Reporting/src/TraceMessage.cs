/*
 * Trace report message carrying a severity, the calling method's name and text; its constructor
 * fixes the type to Trace, the only type Reporting writes.
 */
namespace ZenroLix.Logging.Reporting
{
    public class TraceMessage : ReportMessage
    {

        public TraceMessage(string componentName, LogLevel traceLevel, string methodName, string message)
            : base(componentName, ReportMessageType.Trace)
        {
            this.TraceLevel = traceLevel;
            this.MethodName = methodName;
            this.Message = message;
        }

        public string Message { get; set; }
        public string MethodName { get; set; }
        public LogLevel TraceLevel { get; set; }
    }
}
