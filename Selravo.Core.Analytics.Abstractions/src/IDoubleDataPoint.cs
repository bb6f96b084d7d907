namespace Selravo.Core.Analytics.Abstractions.Data
{
    /// <summary>
    /// Represents a double Selravo point
    /// </summary>
    public interface IDoubleDataPoint : IDataPoint
    {
        /// <summary>
        /// The value of the point
        /// </summary>
        double? Value { get; }
    }
}
