/*
 * Runs three demonstrations in order, each feeding its statistics into ListCollector instances
 * made by one ListFactory. The first shows queue order and an OnlyQueueIfEmpty request being
 * refused on a serial scheduler. The second overloads a scheduler that has latency limits so that
 * some items are dropped. The third runs a timer. The statistics of both schedulers are printed at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MibeVanPricesInterfaces;
using SynchronizerNS;
namespace Example
{
    // The caller's part: collectors that keep the values they are given.
    class ListCollector : IStatCollector
    {
        public readonly List<double> Values = new List<double>();
        public void Add(double value)
        {
            Values.Add(value);
        }
    }
    class ListFactory : IStatFactory
    {
        public IStatCollector CreateCollector(string statName)
        {
            return new ListCollector();
        }
    }
    static class Program
    {
        static void Main()
        {
            var factory = new ListFactory();
            using var scheduler = new MibeVanThreadPoolScheduler("example", "serial", factory);
            var done = new CountdownEvent(3);
            var gate = new ManualResetEventSlim();
            scheduler.QueueUserWorkItem(_ => gate.Wait(), null);
            for (int i = 1; i <= 3; i++)
            {
                scheduler.QueueUserWorkItem(state => { Console.WriteLine("item " + state); done.Signal(); }, i);
            }
            // The third argument asks to queue only if nothing is waiting, and items 1 to 3 are
            // waiting, so the scheduler is expected to skip this item.
            bool queued = scheduler.QueueUserWorkItem(_ => Console.WriteLine("never runs"), null, true);
            Console.WriteLine("OnlyQueueIfEmpty while items wait: " + (queued ? "queued" : "skipped"));
            gate.Set();
            done.Wait();

            // 40 items of 20 ms at once are late for a 50 ms limit, so some are dropped.
            using var limited = new MibeVanThreadPoolScheduler("example", "limited", factory, 50, 50);
            int ran = 0;
            int dropped = 0;
            var all = new CountdownEvent(40);
            for (int i = 0; i < 40; i++)
            {
                // The fourth argument runs instead of the item when the item is dropped, and it
                // gets the same state. Both paths signal, so all.Wait returns after 40 outcomes
                // whichever way each item ends.
                limited.QueueUserWorkItem(_ => { Thread.Sleep(20); Interlocked.Increment(ref ran); all.Signal(); }, i, false,
                    state => { Interlocked.Increment(ref dropped); all.Signal(); });
            }
            all.Wait();
            Console.WriteLine("under overload: " + ran + " ran, " + dropped + " dropped");

            var ticks = new CountdownEvent(3);
            // The numbers are the first due time (100 ms) and the period (200 ms). Signalling an
            // already set CountdownEvent throws, so the IsSet check keeps ticks after the third
            // one harmless.
            using (var timer = new MibeVanThreadTimer("ticker", args => { Console.WriteLine("tick with state " + args.state); if (!ticks.IsSet) ticks.Signal(); }, 100, 200, "my-state", factory))
            {
                ticks.Wait();
            }

            Print("serial", scheduler);
            Print("limited", limited);
        }
        static void Print(string label, MibeVanThreadPoolScheduler pool)
        {
            foreach (var stat in pool.PoolStatistics())
            {
                // This cast holds because every collector was made by ListFactory.
                var values = ((ListCollector)stat.Value).Values;
                // The count is checked before Last() because Last() throws on an empty list.
                Console.WriteLine(label + " " + stat.Key + ": " + values.Count + " values" + (values.Count > 0 ? ", last " + values.Last().ToString("0.##") : ""));
            }
        }
    }
}
