namespace Selravo.Core.Analytics.Abstractions.Data
{
    /// <summary>
    /// Represents a data point in a normalized / translated set
    /// </summary>
    public interface ITranslationPoint
    {
        /// <summary>
        /// The quality of the data point
        /// </summary>
        byte Quality { get; }
        /// <summary>
        /// Indicates whether the point is carried from a prior or subsequently acquired point, or is actually available as of the current timestamp
        /// </summary>
        bool Carried => false;
    }
}
