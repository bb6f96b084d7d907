namespace Timebase.Core.Analytics.Abstractions.Data
{
    /// <summary>
    /// Represents a string Timebase point
    /// </summary>
    public interface IStringDataPoint : IDataPoint
    {
        /// <summary>
        /// The value of the point
        /// </summary>
        string Value { get; }
    }
}
