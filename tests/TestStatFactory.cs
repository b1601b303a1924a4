/*
 * Collectors store values in a ConcurrentQueue, so tests can read them in arrival order while the
 * scheduler may still be adding. The factory keeps every collector it makes in Made, so tests can
 * check that the scheduler hands out those same instances. Values works only for schedulers built
 * with this factory.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using MibeVanPricesInterfaces;
namespace SynchronizerNS.Tests
{
    public class TestCollector : IStatCollector
    {
        public readonly ConcurrentQueue<double> Values = new ConcurrentQueue<double>();
        public void Add(double value)
        {
            Values.Enqueue(value);
        }
    }
    public class TestStatFactory : IStatFactory
    {
        public readonly ConcurrentBag<IStatCollector> Made = new ConcurrentBag<IStatCollector>();
        public IStatCollector CreateCollector(string statName)
        {
            var collector = new TestCollector();
            Made.Add(collector);
            return collector;
        }
        public static IEnumerable<double> Values(MibeVanThreadPoolScheduler scheduler, string statName)
        {
            return ((TestCollector)scheduler.PoolStatistics()[statName]).Values;
        }
        /// <summary>
        /// A busy loop, unlike Thread.Sleep, keeps the thread consuming CPU time for the whole
        /// interval.
        /// </summary>
        public static void Spin(int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
            }
        }
    }
}
