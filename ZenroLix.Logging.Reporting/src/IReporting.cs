/*
 * Contract for disposable reporters that accept a message and signal success.
 */
using System;

namespace ZenroLix.Logging.Reporting
{
    public interface IReporting : IDisposable
    {
        bool Report(ReportMessage reportMessage);
    }
}
