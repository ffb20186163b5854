using System.Threading;

namespace QvQVXConnector
{
    /// <summary>
    /// Counts running tasks and, once locked down, refuses new ones. The count changes atomically,
    /// so concurrent callers lose no counts.
    /// </summary>
    internal class TaskCounter
    {
        private volatile int tasks;
        private volatile bool lockdown;
        private readonly object decrementLock = new object();

        public TaskCounter()
        {

        }

        public int Increment()
        {
            if (lockdown)
            {
                throw new System.InvalidOperationException("Tasks are in lockdown: no new tasks can be created.");
            }
            return Interlocked.Increment(ref tasks);

        }

        public int Decrement()
        {
            // Decrementing at zero throws rather than going negative. Decrements take turns, and
            // an Increment in between only raises the count, so the check holds.
            lock (decrementLock)
            {
                if (tasks > 0)
                {
                    return Interlocked.Decrement(ref tasks);
                }
            }
            throw new System.InvalidOperationException("Couldn't remove task: already at zero.");
        }

        public int Value
        {
            get { return tasks; }
        }

        /// <summary>
        /// Polls every 10 ms and never returns if a task fails to decrement.
        /// </summary>
        public void LockdownAndWaitForCompletion()
        {
            lockdown = true;
            while (tasks > 0)
            {
                Thread.Sleep(10);
            }
        }
    }
}
