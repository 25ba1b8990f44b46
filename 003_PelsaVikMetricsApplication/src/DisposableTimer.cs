/*
 * Measures an interval from construction to Dispose, keeping a Stopwatch for elapsed time plus UTC
 * start and end stamps; Dispose is virtual so subclasses can report the result.
 */
using System;
using System.Diagnostics;

namespace PelsaVik.Metrics.Application
{
    public class DisposableTimer : IDisposable
    {
        public DisposableTimer()
        {
            Timer = Stopwatch.StartNew();
            StartTime = DateTimeOffset.UtcNow;
        }

        public Stopwatch Timer { get; }
        public DateTimeOffset StartTime { get; private set; }
        public DateTimeOffset EndTime { get; private set; }

        public virtual void Dispose()
        {
            EndTime = DateTimeOffset.UtcNow;
            Timer.Stop();
        }
    }
}
