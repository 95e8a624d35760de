// Stand-in for Awesome.Worker.Base (the maker's library, not served): a timer that calls Elapsed
// every interval, the first call one interval after start, one call at a time; Dispose stops it.
using System;
using System.Threading;
using Serilog;

namespace Awesome.Worker.Base
{
    public abstract class BaseWorker : IDisposable
    {
        private readonly Timer timer;
        private readonly TimeSpan interval;

        protected BaseWorker(string name, TimeSpan interval, bool isRun, ILogger logger)
        {
            Logger = logger;
            this.interval = interval;
            timer = new Timer(Tick, null, isRun ? interval : Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        protected ILogger Logger { get; }

        public abstract void Elapsed();

        public void Dispose() => timer.Dispose();

        private void Tick(object state)
        {
            Elapsed();
            try
            {
                timer.Change(interval, Timeout.InfiniteTimeSpan);
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
