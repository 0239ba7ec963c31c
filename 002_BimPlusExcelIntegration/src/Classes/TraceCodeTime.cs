/*
 * Brackets a block with two trace lines: creating the object in a using statement writes the
 * message, and disposing it at the block's end writes the message again, prefixed by a tilde, with
 * the elapsed time.
 */
namespace BimPlusExcelIntegration.Classes
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Traces how long a block takes: the start when created, the elapsed time when disposed.
    /// </summary>
    public sealed class TraceCodeTime : IDisposable
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private readonly string _message;
        private readonly string _category;
        private readonly TracingLevel _tracingLevel;

        public TraceCodeTime(string message, string category = "", TracingLevel tracingLevel = TracingLevel.Info)
        {
            _message = message;
            _category = category;
            _tracingLevel = tracingLevel;
            Trace.WriteLine($"{_message} - {_category} - {_tracingLevel}");
        }

        public void Dispose()
        {
            _stopwatch.Stop();
            // A block that took 1.5 seconds prints 00:00:01.500.
            Trace.WriteLine($"~{_message} Elapsed Time: {_stopwatch.Elapsed:hh\\:mm\\:ss\\.fff} {_category} - {_tracingLevel}");
        }
    }
}
