namespace Selravo.Core.Analytics.Abstractions.Data
{
    /// <summary>
    /// Represents a string Selravo point
    /// </summary>
    public interface IStringDataPoint : IDataPoint
    {
        /// <summary>
        /// The value of the point
        /// </summary>
        string Value { get; }
    }
}
