/*
 * Tests the scheduler only through its public members: serial in-order running, OnlyQueueIfEmpty
 * refusals, latency-based dropping, statistics that reach the factory's collectors,
 * execution-context flow and Dispose. Most tests first queue an item that signals started and then
 * blocks on gate. Once started is set, the worker is busy, so later items are known to wait in the
 * queue until gate is released.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Xunit;
namespace SynchronizerNS.Tests
{
    public class SchedulerTests
    {
        /// <summary>
        /// Each Wait is asserted true, so a stalled scheduler fails the test after 30 seconds
        /// instead of hanging the run.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        [Fact]
        public void ItemsRunInOrderOneAtATimeWithTheirState()
        {
            using var scheduler = new MibeVanThreadPoolScheduler("test", "order", null);
            var started = new ManualResetEventSlim();
            var gate = new ManualResetEventSlim();
            var done = new CountdownEvent(5);
            var seen = new ConcurrentQueue<object>();
            int active = 0;
            int maxActive = 0;
            Assert.True(scheduler.QueueUserWorkItem(_ => { started.Set(); gate.Wait(); }, null));
            Assert.True(started.Wait(Timeout));
            // A callback that throws neither ends the process nor stops the queue.
            Assert.True(scheduler.QueueUserWorkItem(_ => throw new InvalidOperationException(), null));
            for (int i = 0; i < 5; i++)
            {
                Assert.True(scheduler.QueueUserWorkItem(state =>
                {
                    // maxActive records the most callbacks seen running at once; with a single
                    // worker it should stay at 1.
                    maxActive = Math.Max(maxActive, Interlocked.Increment(ref active));
                    Thread.Sleep(5);
                    seen.Enqueue(state);
                    Interlocked.Decrement(ref active);
                    done.Signal();
                }, i));
            }
            Assert.Equal(6, scheduler.QueueCount);
            gate.Set();
            Assert.True(done.Wait(Timeout));
            // ConcurrentQueue enumerates in enqueue order, so this checks both run order and that
            // each boxed state reached its own callback.
            Assert.Equal(new object[] { 0, 1, 2, 3, 4 }, seen);
            // Each item is queued a little after the one before it starts, so some arrive just as
            // the worker finds the queue empty; they still run one at a time.
            var next = new AutoResetEvent(false);
            var all = new CountdownEvent(40000);
            for (int i = 0; i < 40000; i++)
            {
                scheduler.QueueUserWorkItem(_ =>
                {
                    next.Set();
                    maxActive = Math.Max(maxActive, Interlocked.Increment(ref active));
                    Thread.SpinWait(300);
                    Interlocked.Decrement(ref active);
                    all.Signal();
                }, null);
                // Each item must start before the next is queued. SpinWait(i % 400) then varies
                // the gap from 0 to 399 iterations, so enqueues land at shifting points of the
                // worker's cycle.
                Assert.True(next.WaitOne(Timeout));
                Thread.SpinWait(i % 400);
            }
            Assert.True(all.Wait(Timeout));
            // A value of 1 covers both phases: no two callbacks ever overlapped.
            Assert.Equal(1, maxActive);
            // Without a factory nothing is collected.
            Assert.Empty(scheduler.PoolStatistics());
        }

        [Fact]
        public void OnlyQueueIfEmptyIsSkippedWhileAnItemWaits()
        {
            using var scheduler = new MibeVanThreadPoolScheduler("test", "skip", new TestStatFactory());
            var started = new ManualResetEventSlim();
            var gate = new ManualResetEventSlim();
            var last = new ManualResetEventSlim();
            bool skippedRan = false;
            // OnlyQueueIfEmpty is accepted here because the queue is empty.
            Assert.True(scheduler.QueueUserWorkItem(_ => { started.Set(); gate.Wait(); }, null, true));
            Assert.True(started.Wait(Timeout));
            Assert.True(scheduler.QueueUserWorkItem(_ => { }, null));
            Assert.False(scheduler.QueueUserWorkItem(_ => skippedRan = true, null, true));
            // Items run in order, so once last is set, everything queued before it has run or been
            // skipped.
            scheduler.QueueUserWorkItem(_ => last.Set(), null);
            gate.Set();
            Assert.True(last.Wait(Timeout));
            Assert.False(skippedRan);
            // Exactly one value, 1, is expected for the single refusal.
            Assert.Equal(new[] { 1d }, TestStatFactory.Values(scheduler, "QueueSkipped"));
        }

        [Theory]
        [InlineData(50d, 50d, true)]
        [InlineData(0d, 0d, false)]
        public void LateItemsAreDroppedOnlyWithLatencyLimits(double maxLatencyMs, double dropIntervalMs, bool drops)
        {
            using var scheduler = new MibeVanThreadPoolScheduler("test", "drop" + maxLatencyMs, new TestStatFactory(), maxLatencyMs, dropIntervalMs);
            var ran = new ConcurrentBag<int>();
            var dropped = new ConcurrentBag<int>();
            // 60 items of 20 ms make about 1200 ms of serial work, so with a 50 ms limit the later
            // items wait far longer than allowed. With both limits at 0, no item is expected to be
            // dropped.
            var all = new CountdownEvent(60);
            for (int i = 0; i < 60; i++)
            {
                scheduler.QueueUserWorkItem(state => { ran.Add((int)state); Thread.Sleep(20); all.Signal(); }, i, false,
                    state => { dropped.Add((int)state); all.Signal(); });
            }
            Assert.True(all.Wait(Timeout));
            Assert.Equal(drops, dropped.Count > 0);
            // Every state reaches exactly one callback: none both, and together all of 0 to 59
            // once each.
            Assert.Empty(ran.Intersect(dropped));
            Assert.Equal(Enumerable.Range(0, 60), ran.Concat(dropped).OrderBy(i => i));
            // Assert.All passes on an empty sequence, so the case with no drops passes this check
            // too.
            Assert.All(TestStatFactory.Values(scheduler, "DropDuration"), ms => Assert.InRange(ms, 0d, 5000d));
        }

        [Fact]
        public void StatisticsReachTheCallersCollectorsByName()
        {
            var factory = new TestStatFactory();
            using var scheduler = new MibeVanThreadPoolScheduler("test", "stats", factory);
            var done = new ManualResetEventSlim();
            // A busy spin rather than a Sleep, so the worker uses CPU time and UserTime and
            // CpuPercent get positive values.
            scheduler.QueueUserWorkItem(_ => TestStatFactory.Spin(200), null);
            scheduler.QueueUserWorkItem(_ => done.Set(), null);
            Assert.True(done.Wait(Timeout));
            var statistics = scheduler.PoolStatistics();
            foreach (var name in new[] { "QueueSize", "QueueRate", "CallbackLatency", "WorkDuration" })
            {
                // The collector returned by name must be the very instance the factory made.
                Assert.Contains(statistics[name], factory.Made);
                Assert.NotEmpty(TestStatFactory.Values(scheduler, name));
            }
            Assert.Contains(TestStatFactory.Values(scheduler, "UserTime"), ms => ms > 0);
            Assert.Contains(TestStatFactory.Values(scheduler, "CpuPercent"), percent => percent > 0);
        }

        [Fact]
        public void CallersExecutionContextReachesTheCallback()
        {
            using var scheduler = new MibeVanThreadPoolScheduler("test", "context", null);
            var local = new AsyncLocal<string>();
            var done = new ManualResetEventSlim();
            string seen = null;
            // The value is set before queueing; the callback reading "caller" shows the captured
            // execution context reached the worker thread.
            local.Value = "caller";
            scheduler.QueueUserWorkItem(_ => { seen = local.Value; done.Set(); }, null);
            Assert.True(done.Wait(Timeout));
            Assert.Equal("caller", seen);
        }

        [Fact]
        public void DisposeDropsQueuedItemsAndRefusesNewOnes()
        {
            // Not in a using block, because Dispose is what this test checks.
            var scheduler = new MibeVanThreadPoolScheduler("test", "dispose", null);
            var started = new ManualResetEventSlim();
            var gate = new ManualResetEventSlim();
            int ran = 0;
            scheduler.QueueUserWorkItem(_ => { started.Set(); gate.Wait(); }, null);
            Assert.True(started.Wait(Timeout));
            scheduler.QueueUserWorkItem(_ => Interlocked.Increment(ref ran), null);
            scheduler.QueueUserWorkItem(_ => Interlocked.Increment(ref ran), null);
            scheduler.Dispose();
            Assert.False(scheduler.QueueUserWorkItem(_ => Interlocked.Increment(ref ran), null));
            gate.Set();
            // Gives the released worker time to run anything still queued; ran staying 0 shows
            // both queued items were discarded.
            Thread.Sleep(300);
            Assert.Equal(0, ran);
        }
    }
}
