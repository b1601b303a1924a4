using System;
using System.Collections.Generic;
using System.Linq;
using MibeVanPricesInterfaces;
namespace SynchronizerNS
{
    /// <summary>
    /// One scheduler's statistics: a collector from the factory for each name, none without a factory.
    /// </summary>
    public class MibevanThreadStatistics
    {
        public enum StatName
        {
            QueueSize,
            QueueRate,
            QueueSkipped,
            CallbackLatency,
            WorkDuration,
            UserTime,
            KernelTime,
            CpuPercent,
            DropCount,
            DropDuration
        }
        // Filled once in the constructor and only read afterwards, so lookups need no lock.
        private readonly Dictionary<StatName, IStatCollector> collectors = new Dictionary<StatName, IStatCollector>();
        public MibevanThreadStatistics(IStatFactory statFactory)
        {
            if (statFactory != null)
            {
                foreach (StatName name in Enum.GetValues(typeof(StatName)))
                {
                    collectors[name] = statFactory.CreateCollector(name.ToString());
                }
            }
        }
        public bool IsCollectingStats()
        {
            return collectors.Count != 0;
        }
        public void Add(StatName name, double value)
        {
            if (collectors.TryGetValue(name, out IStatCollector collector))
            {
                // Enqueuing threads and the worker add at the same time; a collector gets one value at a time.
                lock (collector)
                {
                    collector.Add(value);
                }
            }
        }
        public Dictionary<string, IStatCollector> AllStatistics()
        {
            return collectors.ToDictionary(pair => pair.Key.ToString(), pair => pair.Value);
        }
    }
}
