using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.QueryEngine.Execution.Operators
{
    /// <summary>
    /// Aggregation function interface for stateful aggregations.
    /// </summary>
    public interface IAggregator
    {
        void Init();
        void Accumulate(object? value);
        object? Result { get; }
        /// <summary>
        /// Gives a separate instance so two aggregations never share accumulated state.
        /// </summary>
        IAggregator CreateNew();
    }
}
