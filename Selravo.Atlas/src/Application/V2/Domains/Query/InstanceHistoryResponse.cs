/*
 * Holds property history results, where each property comes either as a series of samples or,
 * optionally, as a single constant value with a quality string.
 */
namespace Selravo.Atlas.Application.V2.Domains.Query;

/// <summary>
/// Property histories for one instance over the requested time window.
/// </summary>
public sealed record InstanceHistoryResponse(
    IReadOnlyList<PropertyHistorySeries> Series,
    IReadOnlyList<PropertyHistoryConstant>? Constants = null)
{
    /// <summary>
    /// Gives an empty array when Constants is null, so callers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<PropertyHistoryConstant> ConstantsOrEmpty =>
        Constants ?? Array.Empty<PropertyHistoryConstant>();
}

public sealed record PropertyHistoryConstant(
    string PropertyUri,
    object? Value,
    string Quality);

public sealed record PropertyHistorySeries(
    string PropertyUri,
    IReadOnlyList<PropertyHistorySample> Samples);
