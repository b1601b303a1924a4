using System.Collections.Concurrent;
namespace SynchronizerNS
{
    /// <summary>
    /// The process-wide store of each scheduler's statistics under its name.
    /// </summary>
    public static class MibevanThreadStatsStorage
    {
        private static readonly ConcurrentDictionary<string, MibevanThreadStatistics> store = new ConcurrentDictionary<string, MibevanThreadStatistics>();
        public static void Add(string name, MibevanThreadStatistics statistics)
        {
            // Schedulers may share a name (two timers of one name); the newest one is kept.
            store[name] = statistics;
        }
    }
}
