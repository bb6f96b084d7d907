namespace Selravo.Core.Analytics.Abstractions.Data
{
    /// <summary>
    /// A data point in a Translation row that has a string value
    /// </summary>
    public interface IStringTranslationPoint : ITranslationPoint
    {
        /// <summary>
        /// The value of the point
        /// </summary>
        string Value { get; }
    }
}
