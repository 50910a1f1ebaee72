using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace EasyPDF.Helpers
{
    /// <summary>
    /// A work queue run by a fixed number of threads of one priority. Completed is raised once all
    /// work is done after CompleteAdding.
    /// </summary>
    public class MultiThreadQueue
    {
        private readonly BlockingCollection<System.Action> queue = new BlockingCollection<System.Action>();
        private readonly List<Thread> threads = new List<Thread>();
        private int running;

        public event EventHandler Completed;

        public MultiThreadQueue(int threadCount, ThreadPriority priority)
        {
            running = threadCount;
            for (int i = 0; i < threadCount; i++)
            {
                var thread = new Thread(Work) { IsBackground = true, Priority = priority };
                threads.Add(thread);
                thread.Start();
            }
        }

        public bool IsAddingCompleted => queue.IsAddingCompleted;

        public bool IsCompleted => queue.IsCompleted && Volatile.Read(ref running) == 0;

        private void Work()
        {
            foreach (System.Action action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    CommunicationService.submitErrorReport(ex);
                }
            }
            if (Interlocked.Decrement(ref running) == 0)
            {
                Completed?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The returned event is set when the action has run; at once when the queue takes no more work.
        /// </summary>
        public ManualResetEventSlim EnqueueWithSlimEvent(System.Action action)
        {
            var done = new ManualResetEventSlim(false);
            if (!queue.TryAddSafely(() => { try { action(); } finally { done.Set(); } }))
            {
                done.Set();
            }
            return done;
        }

        /// <summary>
        /// The action is skipped when the token is cancelled before it starts.
        /// </summary>
        public void Enqueue(System.Action action, CancellationToken cancellationToken)
        {
            queue.TryAddSafely(() => { if (!cancellationToken.IsCancellationRequested) action(); });
        }

        public void CompleteAdding()
        {
            queue.CompleteAdding();
        }

        /// <summary>
        /// Blocks until all work is done; call after CompleteAdding.
        /// </summary>
        public void Wait()
        {
            foreach (Thread thread in threads)
            {
                thread.Join();
            }
        }

        /// <summary>
        /// Drops the work not yet started and takes no more.
        /// </summary>
        public void EmptyAndStop()
        {
            CompleteAdding();
            while (queue.TryTake(out _))
            {
            }
        }

        public void StopAndWait()
        {
            EmptyAndStop();
            Wait();
        }
    }

    internal static class BlockingCollectionExtensions
    {
        internal static bool TryAddSafely(this BlockingCollection<System.Action> queue, System.Action action)
        {
            try
            {
                return queue.TryAdd(action);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }
}
