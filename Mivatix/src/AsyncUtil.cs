/*
 * Runs an async delegate to completion from synchronous code by starting it on the thread pool and
 * blocking the caller until the task the delegate returns has finished.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Mivatix
{
    /// <summary>
    /// http://stackoverflow.com/a/21707053
    /// </summary>
    public static class AsyncUtil
    {
        /// <summary>
        /// The default scheduler starts the delegate on the thread pool instead of on the caller's
        /// synchronization context, so the work does not need the thread that is blocked waiting
        /// for it.
        /// </summary>
        private static readonly TaskFactory _taskFactory = new TaskFactory
            (CancellationToken.None, TaskCreationOptions.None, TaskContinuationOptions.None, TaskScheduler.Default);

        public static void RunSync(Func<Task> task)
        {
            // Unwrap yields the delegate's own task, and GetResult rethrows that task's first
            // exception directly rather than wrapped in an AggregateException.
            _taskFactory
                .StartNew(task)
                .Unwrap()
                .GetAwaiter()
                .GetResult();
        }

        public static TResult RunSync<TResult>(Func<Task<TResult>> task)
        {
            return _taskFactory
                .StartNew(task)
                .Unwrap()
                .GetAwaiter()
                .GetResult();
        }
    }
}
