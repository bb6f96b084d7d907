namespace Selravo.Core.Analytics.Abstractions.Data
{
    /// <summary>
    /// A data point in a Translation row that has a double value
    /// </summary>
    public interface IDoubleTranslationPoint : ITranslationPoint
    {
        /// <summary>
        /// Null can mean the source sample had no value, or that the stream had no sample yet.
        /// </summary>
        double? Value { get; }
    }
}
