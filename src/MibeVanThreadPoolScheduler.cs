/*
 * Runs queued callbacks one at a time on the .NET thread pool, with one queue per scheduler
 * instance. The first enqueue onto an idle queue starts a single ProcessQueue worker, which pulls
 * items through NextItem and DequeueItem and runs them with Execute until the queue drains; the
 * worker flag is cleared under the queue lock at that point. When both a latency limit and a drop
 * interval are given, items that waited too long while others stay queued are dropped at a rate
 * that rises during a sustained backlog. Their DropCallbacks go to a second scheduler that never
 * drops. Figures on queue size, rate, skips, latency, work and CPU time go to a statistics object
 * registered under the pool's Name.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MibeVanPricesInterfaces;
namespace SynchronizerNS
{
    public class MibeVanThreadPoolScheduler : IDisposable
    {
        /// <summary>
        /// Created only when dropping is enabled, to run the DropCallbacks of dropped items; it is
        /// built with the three-argument constructor, so it never drops anything itself.
        /// </summary>
        private MibeVanThreadPoolScheduler dropScheduler;
        /// <summary>
        /// Guarded by the queue lock: set when a worker is handed to the thread pool, and cleared
        /// by DequeueItem when it finds the queue empty, so at most one worker takes items at a
        /// time.
        /// </summary>
        private bool workerRunning;
        private MibevanThreadStatistics statistics;
        /// <summary>
        /// The whole UTC second that the queueRate counter belongs to.
        /// </summary>
        private DateTime rateSecond;
        private int queueRate;
        private int skippedCount;
        /// <summary>
        /// MinValue means there is no over-limit streak; otherwise it is the moment from which
        /// over-limit items get marked for dropping.
        /// </summary>
        private DateTime dropAllowedAfter;
        /// <summary>
        /// When the next drop is due; drops are spaced dropIntervalMs divided by the square root of
        /// dropLevel.
        /// </summary>
        private DateTime nextDropTime;
        private int dropLevel;
        /// <summary>
        /// True while a drop run continues across NextItem calls; only the worker reads or writes
        /// it.
        /// </summary>
        private bool dropping;
        /// <summary>
        /// This and dropIntervalMs stay 0 unless both constructor arguments are positive, which
        /// turns all dropping off.
        /// </summary>
        private double maxLatencyMs;
        private double dropIntervalMs;
        private bool disposed;
        public MibeVanThreadPoolScheduler(string group, string name, IStatFactory statFactory)
            : this(group, name, statFactory, 0, 0)
        { }
        /// <summary>
        /// Field initializers run before either constructor body, so the queue exists and running
        /// is true even though they are declared after a constructor.
        /// </summary>
        private Queue<WorkItem> queue = new Queue<WorkItem>();
        private bool running = true;
        private string groupName = "";
        private string poolName = "";
        public MibeVanThreadPoolScheduler(string group, string name, IStatFactory statFactory, double maxLatencyMs, double dropIntervalMs)
        {
            groupName = group;
            poolName = name;
            statistics = new MibevanThreadStatistics(statFactory);
            // Name is built from the two fields just set, so registration must follow them.
            MibevanThreadStatsStorage.Add(Name, statistics);
            if (maxLatencyMs > 0d)
            {
                if (dropIntervalMs > 0d)
                {
                    this.maxLatencyMs = maxLatencyMs;
                    this.dropIntervalMs = dropIntervalMs;
                    // The group is prefixed with a constant, which gives the drop scheduler a
                    // different Name and so its own statistics entry.
                    dropScheduler = new MibeVanThreadPoolScheduler(Module.p<string>(1377441723u) + group, name, statFactory);
                }
            }
        }
        public Dictionary<string, IStatCollector> PoolStatistics()
        {
            return statistics.AllStatistics();
        }
        public int QueueCount
        {
            get
            {
                // Uses the same lock as the enqueue and dequeue paths; the count can change as
                // soon as the lock is released.
                lock (((System.Collections.ICollection)this.queue).SyncRoot)
                {
                    return this.queue.Count;
                }
            }
        }
        public string Name
        {
            get
            {
                return groupName + Module.s<string>(1504532454u) + poolName;
            }
        }
        public bool QueueUserWorkItem(WaitCallback Callback, object state, bool OnlyQueueIfEmpty)
        {
            return QueueUserWorkItem(Callback, state, OnlyQueueIfEmpty, null);
        }
        public bool QueueUserWorkItem(WaitCallback Callback, object state, bool OnlyQueueIfEmpty, WaitCallback DropCallback)
        {
            return QueueWorkItem(Callback, state, OnlyQueueIfEmpty, DropCallback, null);
        }
        /// <summary>
        /// Returns false when stopped or when OnlyQueueIfEmpty meets a non-empty queue; otherwise
        /// it enqueues and returns true. When callerStatistics is given, it receives the same
        /// figures as this scheduler's statistics.
        /// </summary>
        internal bool QueueWorkItem(WaitCallback callback, object state, bool OnlyQueueIfEmpty, WaitCallback DropCallback, MibevanThreadStatistics callerStatistics)
        {
            bool queued;
            if (!running)
            {
                return false;
            }
            WorkItem item = null;
            // A normal item is built before the lock, so its EnqueuedAt and captured context
            // precede any lock wait; an only-if-empty item is built inside the lock, and only once
            // it will be enqueued.
            if (!OnlyQueueIfEmpty)
            {
                item = new WorkItem(callback, state, DropCallback);
            }
            lock (((System.Collections.ICollection)queue).SyncRoot)
            {
                if (queue.Count != 0 && OnlyQueueIfEmpty)
                {
                    // skippedCount is cumulative for the instance, so the statistic gets the
                    // running total, not 1.
                    skippedCount++;
                    statistics.Add(MibevanThreadStatistics.StatName.QueueSkipped, skippedCount);
                    if (callerStatistics != null)
                    {
                        callerStatistics.Add(MibevanThreadStatistics.StatName.QueueSkipped, skippedCount);
                    }
                    queued = false;
                }
                else
                {
                    if (!OnlyQueueIfEmpty)
                    {
                        // The reported size includes the item about to be enqueued: 3 already
                        // queued reports 4.
                        statistics.Add(MibevanThreadStatistics.StatName.QueueSize, queue.Count + 1);
                        if (callerStatistics != null)
                        {
                            callerStatistics.Add(MibevanThreadStatistics.StatName.QueueSize, queue.Count + 1);
                        }
                    }
                    queued = true;
                    if (OnlyQueueIfEmpty)
                    {
                        item = new WorkItem(callback, state, DropCallback);
                    }
                    queue.Enqueue(item);
                    // Starting the worker under the lock pairs with DequeueItem clearing the flag
                    // under the same lock, so an item enqueued just as the worker finds the queue
                    // empty still gets a worker.
                    if (!workerRunning)
                    {
                        workerRunning = true;
                        // The caller's context does not flow to the worker; each item carries its
                        // own captured context instead.
                        ThreadPool.UnsafeQueueUserWorkItem(ProcessQueue, null);
                    }
                }
                // Counts calls, skipped ones included, per whole UTC second, and only while a
                // collector is collecting. For example, calls at 10:00:00.2, 10:00:00.7 and
                // 10:00:01.1 report 1, 2 and then 1.
                if (statistics.IsCollectingStats() || (callerStatistics != null && callerStatistics.IsCollectingStats()))
                {
                    var now = DateTime.UtcNow;
                    DateTime second = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
                    var elapsed = second.Subtract(rateSecond);
                    if (elapsed.TotalSeconds > 0)
                    {
                        queueRate = 1;
                        rateSecond = second;
                    }
                    else
                    {
                        queueRate++;
                    }
                    statistics.Add(MibevanThreadStatistics.StatName.QueueRate, queueRate);
                    if (callerStatistics != null)
                    {
                        callerStatistics.Add(MibevanThreadStatistics.StatName.QueueRate, queueRate);
                    }
                }
            }
            return queued;
        }
        public bool QueueUserWorkItem(WaitCallback Callback, object state)
        {
            return QueueUserWorkItem(Callback, state, false);
        }
        /// <summary>
        /// Runs the callback on the calling thread, bypassing the queue and the dropping rules; it
        /// is not ordered with the worker, and it still does nothing after Dispose.
        /// </summary>
        internal void RunInline(WaitCallback callback, object state)
        {
            WorkItem item = new WorkItem(callback, state, null);
            Execute(item);
        }
        /// <summary>
        /// With dropIntervalMs 100, level 1 gives 100 ms, level 4 gives 50 ms and level 9 about 33
        /// ms.
        /// </summary>
        private DateTime NextDropTime(DateTime from)
        {
            return from.AddMilliseconds(dropIntervalMs / Math.Sqrt(dropLevel));
        }
        /// <summary>
        /// Marks an item for dropping only when it waited at least maxLatencyMs, more items remain
        /// behind it, and the over-limit streak has lasted dropIntervalMs. Any item under the
        /// limit, or the last queued item, ends the streak.
        /// </summary>
        private WorkItem DequeueItem(DateTime now)
        {
            WorkItem item = null;
            bool isEmpty;
            lock (((System.Collections.ICollection)this.queue).SyncRoot)
            {
                if (queue.Count == 0)
                {
                    // This hands queue ownership to the next enqueue; the caller must stop once it
                    // gets null.
                    workerRunning = false;
                }
                else
                {
                    item = queue.Dequeue();
                }
                isEmpty = queue.Count == 0;
            }
            if (item == null)
            {
                dropAllowedAfter = DateTime.MinValue;
                return item;
            }
            if (maxLatencyMs <= 0)
            {
                return item;
            }
            if (dropIntervalMs <= 0)
            {
                return item;
            }
            TimeSpan waited = now.Subtract(item.EnqueuedAt);
            if (waited.TotalMilliseconds < maxLatencyMs || isEmpty)
            {
                dropAllowedAfter = DateTime.MinValue;
                return item;
            }
            if (dropAllowedAfter == DateTime.MinValue)
            {
                // The first over-limit item only starts the streak and runs. With interval 200 and
                // such an item at 10.000 s, over-limit items are marked from 10.200 s on.
                dropAllowedAfter = now.AddMilliseconds(dropIntervalMs);
                return item;
            }
            if (now >= dropAllowedAfter)
            {
                item.Drop = true;
            }
            return item;
        }
        /// <summary>
        /// Returns the item the worker should run, after passing DropCallbacks of dropped items to
        /// dropScheduler. A dropped item is replaced by the next dequeued one, and the item finally
        /// returned is run even if it is marked itself.
        /// </summary>
        private WorkItem NextItem()
        {
            WorkItem item = null;
            int droppedCount = 0;
            DateTime burstStart = DateTime.MinValue;
            DateTime firstDropStart;
            DateTime start = DateTime.UtcNow;
            item = DequeueItem(start);
            if (maxLatencyMs > 0)
            {
                if (dropIntervalMs <= 0)
                {
                    return item;
                }
                if (item == null)
                {
                    dropping = false;
                    return item;
                }
                if (!dropping)
                {
                    if (!item.Drop)
                    {
                        return item;
                    }
                    // Does not start a drop run when the last schedule is at least one interval
                    // stale and the streak passed its grace point less than an interval ago.
                    if (start.Subtract(nextDropTime).TotalMilliseconds >= dropIntervalMs
                        && start.Subtract(dropAllowedAfter).TotalMilliseconds < dropIntervalMs)
                    {
                        return item;
                    }
                    firstDropStart = DateTime.UtcNow;
                    if (item.DropCallback != null)
                    {
                        dropScheduler.QueueUserWorkItem(item.DropCallback, item.State);
                    }
                    item = DequeueItem(start);
                    dropping = true;
                    // A start long after the last schedule resets the level to 1, the slowest
                    // rate; a quick restart lowers the previous level by 2, so drops resume faster
                    // than from scratch.
                    if (start.Subtract(nextDropTime).TotalMilliseconds >= dropIntervalMs)
                    {
                        dropLevel = 1;
                    }
                    else
                    {
                        dropLevel = dropLevel > 2 ? dropLevel - 2 : 1;
                    }
                    nextDropTime = NextDropTime(start);
                    statistics.Add(MibevanThreadStatistics.StatName.DropCount, 1d);
                    statistics.Add(MibevanThreadStatistics.StatName.DropDuration, DateTime.UtcNow.Subtract(firstDropStart).TotalMilliseconds);
                    // nextDropTime now lies ahead of start, so no catch-up burst follows.
                    return item;
                }
                else
                {
                    if (!item.Drop)
                    {
                        dropping = false;
                        return item;
                    }
                    // A marked item is still run while the next drop is not yet due.
                    if (start < nextDropTime)
                    {
                        return item;
                    }
                    droppedCount = 0;
                    burstStart = DateTime.UtcNow;
                }
                // A catch-up burst drops one item per due slot, advancing nextDropTime from its
                // previous value rather than from start. Example: interval 100, level 1, start 80
                // ms past nextDropTime. The first drop sets level 2 and the next slot 70.7 ms
                // later, which is still due. The second drop sets level 3 and the slot 57.7 ms
                // further, 48.4 ms ahead of start, which ends the burst.
                while (start >= nextDropTime && dropping)
                {
                    if (item.DropCallback != null)
                    {
                        dropScheduler.QueueUserWorkItem(item.DropCallback, item.State);
                    }
                    dropLevel++;
                    droppedCount++;
                    // Receives this burst's running count on each pass, not 1.
                    statistics.Add(MibevanThreadStatistics.StatName.DropCount, droppedCount);
                    item = DequeueItem(start);
                    if (item != null && item.Drop)
                    {
                        nextDropTime = NextDropTime(nextDropTime);
                    }
                    else
                    {
                        // An unmarked or null next item ends the run; an unmarked one is returned
                        // and run.
                        dropping = false;
                    }
                }
                statistics.Add(MibevanThreadStatistics.StatName.DropDuration, DateTime.UtcNow.Subtract(burstStart).TotalMilliseconds);
            }
            return item;
        }
        /// <summary>
        /// The worker loop started by QueueWorkItem runs items one after another on one pool thread
        /// until it gets a null item or running turns false.
        /// </summary>
        private void ProcessQueue(object state)
        {
            bool again = true;
            while (again)
            {
                again = false;
                var item = NextItem();
                try
                {
                    Execute(item);
                }
                catch (Exception)
                {
                    // A callback's exception must not end the process or stop the queue.
                }
                finally
                {
                    // After Dispose the loop exits and remaining items are not run. A null item
                    // means DequeueItem found the queue empty and cleared workerRunning, so any
                    // worker started since then owns the queue.
                    if (running)
                    {
                        if (item != null)
                            again = true;
                    }
                }
            }
        }
        private void Execute(WorkItem item)
        {
            // Pool threads are reused, so the thread is named only if unnamed, but its data slot
            // is rewritten with this scheduler's Name before every item.
            if (string.IsNullOrEmpty(Thread.CurrentThread.Name))
            {
                ThreadUtility.SetCurrentThreadName(Module.s<string>(1205132720u) + Thread.CurrentThread.ManagedThreadId);
            }
            Thread.SetData(Thread.GetNamedDataSlot(Module.r<string>(174584888u)), Name);
            // After Dispose nothing runs, including an item dequeued just before it.
            if (!running)
            {
                return;
            }
            if (item != null)
            {
                var start = DateTime.UtcNow;
                // Latency counts from item construction, which precedes the lock wait in
                // QueueWorkItem.
                double latencyMs = start.Subtract(item.EnqueuedAt).TotalMilliseconds;
                ThreadUtility.CurrentThreadTime(out int userBefore, out int kernelBefore);
                statistics.Add(MibevanThreadStatistics.StatName.CallbackLatency, latencyMs);
                item.Run();
                double workMs = DateTime.UtcNow.Subtract(start).TotalMilliseconds;
                ThreadUtility.CurrentThreadTime(out int userAfter, out int kernelAfter);
                // Negative CPU deltas are clamped to 0 so they never reduce the totals.
                double userTime = userAfter - userBefore;
                if (userTime < 0)
                {
                    userTime = 0;
                }
                double kernelTime = kernelAfter - kernelBefore;
                if (kernelTime < 0)
                {
                    kernelTime = 0;
                }
                statistics.Add(MibevanThreadStatistics.StatName.WorkDuration, workMs);
                statistics.Add(MibevanThreadStatistics.StatName.UserTime, userTime);
                statistics.Add(MibevanThreadStatistics.StatName.KernelTime, kernelTime);
                double cpuTime = userTime + kernelTime;
                double cpuPercent = 0;
                // Zero wall time leaves the percentage at 0 instead of dividing by zero; CPU time
                // 5 against workMs 10 gives 50.
                if (workMs != 0)
                {
                    cpuPercent = cpuTime / workMs * 100;
                }
                Thread.SetData(Thread.GetNamedDataSlot(Module.t<string>(4011131064u)), Module.s<string>(1205132720u) + Thread.CurrentThread.ManagedThreadId);
                statistics.Add(MibevanThreadStatistics.StatName.CpuPercent, cpuPercent);
            }
        }
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Cleared first, so enqueues fail and the worker exits after its current item;
                // discarded items never run their callbacks or DropCallbacks.
                running = false;
                lock (((System.Collections.ICollection)this.queue).SyncRoot)
                {
                    queue.Clear();
                }
                if (dropScheduler != null)
                {
                    dropScheduler.Dispose();
                }
            }
            // Set outside the check, so repeated calls do nothing further.
            disposed = true;
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Holds one queued call: the callback, state, optional DropCallback, the caller's
        /// ExecutionContext and the enqueue time. Only DequeueItem sets Drop.
        /// </summary>
        private class WorkItem
        {
            public WaitCallback Callback;
            public WaitCallback DropCallback;
            public object State;
            public ExecutionContext Context;
            public readonly DateTime EnqueuedAt;
            public bool Drop;
            public WorkItem(WaitCallback callback, object state, WaitCallback DropCallback)
            {
                Callback = callback;
                State = state;
                // ExecutionContext.Capture returns null when flow is suppressed; Run then calls
                // the callback directly.
                Context = ExecutionContext.Capture();
                EnqueuedAt = DateTime.UtcNow;
                this.DropCallback = DropCallback;
            }
            public void Run()
            {
                if (Context != null)
                {
                    ExecutionContext.Run(Context, RunCallback, this);
                }
                else
                {
                    Callback(this.State);
                }
            }
            /// <summary>
            /// One static delegate serves every item, with the item passed in as the state
            /// argument.
            /// </summary>
            private static readonly ContextCallback RunCallback = (object state) =>
            {
                var workItem = state as WorkItem;
                if (workItem != null)
                {
                    workItem.Callback(workItem.State);
                }
            };
        }
    }
}
