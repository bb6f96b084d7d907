/*
 * Immutable records bundling usage log Items, a separate Total count, and request and token sums
 * overall, per model and per client.
 */
using Selravo.Pulse.Shared.Gage;

namespace Selravo.Pulse.App;

public sealed record GageUsageView(
    IReadOnlyList<UsageLogEntryDto> Items,
    int Total,
    GageUsageTotals Totals,
    IReadOnlyList<GageUsageModelRollup> ByModel,
    IReadOnlyList<GageUsageClientRollup> ByClient);

/// <summary>
/// Token sums are long while request counts are int, leaving token totals more range.
/// </summary>
public sealed record GageUsageTotals(
    int Requests,
    long PromptTokens,
    long OutputTokens,
    long TotalTokens);

public sealed record GageUsageModelRollup(
    string Model,
    int Requests,
    long PromptTokens,
    long OutputTokens,
    long TotalTokens);

public sealed record GageUsageClientRollup(
    string ClientId,
    int Requests,
    long PromptTokens,
    long OutputTokens,
    long TotalTokens);
