namespace MibeVanPricesInterfaces
{
    /// <summary>
    /// Takes the values recorded for one statistic.
    /// </summary>
    public interface IStatCollector
    {
        void Add(double value);
    }
}
