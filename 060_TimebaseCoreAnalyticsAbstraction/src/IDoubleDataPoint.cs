namespace Timebase.Core.Analytics.Abstractions.Data
{
    /// <summary>
    /// Represents a double Timebase point
    /// </summary>
    public interface IDoubleDataPoint : IDataPoint
    {
        /// <summary>
        /// The value of the point
        /// </summary>
        double? Value { get; }
    }
}
