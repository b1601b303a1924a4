namespace MibeVanPricesInterfaces
{
    /// <summary>
    /// Handed in by the library's caller: makes the collector for one statistic's name.
    /// </summary>
    public interface IStatFactory
    {
        IStatCollector CreateCollector(string statName);
    }
}
