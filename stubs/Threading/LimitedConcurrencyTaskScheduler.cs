// Stand-in for the maker's Platform.Threading library, which cannot be had here.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Threading
{
    /// <summary>
    /// Runs queued tasks in order on the thread pool, never more than the given number at once.
    /// </summary>
    public class LimitedConcurrencyTaskScheduler : TaskScheduler
    {
        private readonly LinkedList<Task> _Tasks = new LinkedList<Task>();
        private readonly int _MaxDegreeOfParallelism;
        private int _Running;

        public LimitedConcurrencyTaskScheduler(int maxDegreeOfParallelism)
        {
            _MaxDegreeOfParallelism = maxDegreeOfParallelism;
        }

        public override int MaximumConcurrencyLevel => _MaxDegreeOfParallelism;

        protected override void QueueTask(Task task)
        {
            lock (_Tasks)
            {
                _Tasks.AddLast(task);
                if (_Running >= _MaxDegreeOfParallelism) return;
                _Running++;
            }
            ThreadPool.UnsafeQueueUserWorkItem(_ => RunQueued(), null);
        }

        private void RunQueued()
        {
            while (true)
            {
                Task task;
                lock (_Tasks)
                {
                    if (_Tasks.Count == 0)
                    {
                        _Running--;
                        return;
                    }
                    task = _Tasks.First.Value;
                    _Tasks.RemoveFirst();
                }
                TryExecuteTask(task);
            }
        }

        /// <summary>
        /// Inlining would let a task overtake the queue, so tasks only run from the queue.
        /// </summary>
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            return false;
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            lock (_Tasks)
            {
                return _Tasks.ToArray();
            }
        }
    }
}
