using System.Threading;

namespace GMThreading
{
    /// <summary>
    /// Queues work items on the thread pool and lets a caller wait until all of them have finished.
    /// Once WaitOne has returned, the same instance serves the next batch.
    /// </summary>
    internal sealed class ThreadPoolWait
    {
        private readonly object _lock = new object();
        private int _pending;

        public void QueueUserWorkItem(WaitCallback callback)
        {
            lock(_lock)
                _pending++;
            try
            {
                ThreadPool.QueueUserWorkItem(state =>
                {
                    try
                    {
                        callback(state);
                    }
                    finally
                    {
                        Done();
                    }
                });
            }
            catch
            {
                Done();
                throw;
            }
        }

        /// <summary>
        /// Blocks until every queued item has finished; returns at once when none is pending.
        /// </summary>
        public void WaitOne()
        {
            lock(_lock)
            {
                while(_pending > 0)
                    Monitor.Wait(_lock);
            }
        }

        private void Done()
        {
            lock(_lock)
            {
                if(--_pending == 0)
                    Monitor.PulseAll(_lock);
            }
        }
    }
}
