using System.Threading;

namespace QvQVXConnector
{
    /// <summary>
    /// Counts running tasks and, once locked down, refuses new ones. ++ and -- on a volatile field
    /// are not atomic, so concurrent callers can lose counts.
    /// </summary>
    internal class TaskCounter
    {
        private volatile int tasks;
        private volatile bool lockdown;

        public TaskCounter()
        {

        }

        public int Increment()
        {
            if (lockdown)
            {
                throw new System.InvalidOperationException("Tasks are in lockdown: no new tasks can be created.");
            }
            return ++tasks;

        }

        public int Decrement()
        {
            // Decrementing at zero throws rather than going negative.
            if (tasks > 0)
            {
                return --tasks;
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
