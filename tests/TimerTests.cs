/*
 * Tests MibeVanThreadTimer, whose constructor takes a name, a callback, a first due time in ms, a
 * period in ms, a state and a factory. The timing assertions bear out the order of the two times.
 * The tests cover periodic runs and Dispose waiting for a running callback. They also cover
 * nextDueTime_ms = -1 and a throwing callback, and signalRun forcing an early run.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Xunit;
namespace SynchronizerNS.Tests
{
    public class TimerTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        [Fact]
        public void RunsAtFirstDueTimeThenEveryPeriodAndStopsWhenDisposed()
        {
            var runs = new ConcurrentQueue<(DateTime At, object State)>();
            var three = new CountdownEvent(3);
            bool thirdReturned = false;
            var created = DateTime.UtcNow;
            var timer = new MibeVanThreadTimer("timer-period", args =>
            {
                runs.Enqueue((DateTime.UtcNow, args.state));
                // Signalling past three would throw, because the CountdownEvent would already be
                // set.
                if (runs.Count <= 3)
                {
                    three.Signal();
                }
                if (runs.Count == 3)
                {
                    // The third run is still sleeping when Dispose is called, so thirdReturned
                    // being true afterwards shows that Dispose waited for it.
                    Thread.Sleep(300);
                    thirdReturned = true;
                }
            }, 200, 100, "state", null);
            Assert.True(three.Wait(Timeout));
            // Dispose, called while the third run sleeps, waits for it to return.
            timer.Dispose();
            Assert.True(thirdReturned);
            int count = runs.Count;
            // 500 ms is five periods; an unchanged count shows that nothing ran after Dispose.
            Thread.Sleep(500);
            Assert.Equal(count, runs.Count);
            Assert.All(runs, run => Assert.Equal("state", run.State));
            var times = runs.Select(run => run.At).ToArray();
            // The 190 and 90 limits allow 10 ms of slack on the 200 ms due time and the 100 ms
            // period.
            Assert.True((times[0] - created).TotalMilliseconds >= 190);
            Assert.True((times[1] - times[0]).TotalMilliseconds >= 90);
            Assert.True((times[2] - times[1]).TotalMilliseconds >= 90);
        }

        [Fact]
        public void NextDueTimeMinusOneRunsAgainAtTheNextPollAndBelowThrows()
        {
            // -2 is rejected by the setter, while -1 is accepted.
            Assert.Throws<ArgumentOutOfRangeException>(() => new MibeVanThreadTimer.TimerCallbackArgs(null, 0).nextDueTime_ms = -2);
            var runs = new CountdownEvent(2);
            using var timer = new MibeVanThreadTimer("timer-again", args =>
            {
                args.nextDueTime_ms = -1;
                if (!runs.IsSet)
                {
                    runs.Signal();
                }
                // The first run throws; the timer still runs again.
                if (runs.CurrentCount == 1)
                {
                    throw new InvalidOperationException();
                }
            }, 0, 60000, null, null);
            Assert.True(runs.Wait(Timeout));
        }

        [Fact]
        public void SignalRunRunsAMinutePeriodTimerAtItsNextPoll()
        {
            var ran = new ManualResetEventSlim();
            // Both times are a minute, so the timer does not run by itself during the test.
            using var timer = new MibeVanThreadTimer("timer-signal", _ => ran.Set(), 60000, 60000, null, null);
            // A request made while a poll holds the lock is dropped, so it is repeated until one lands.
            Assert.True(SpinWait.SpinUntil(() => { timer.signalRun(); return ran.Wait(1500); }, Timeout));
        }
    }
}
