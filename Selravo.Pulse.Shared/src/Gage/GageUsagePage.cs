namespace Selravo.Pulse.Shared.Gage;

/// <summary>The fleet-level cross-client usage view (pulse-gage.md "Usage data →
/// Fleet view + other lists"): a page of accepted batch rows drawn from every
/// gage client. <c>Total</c> is the number of rows matching the filter.</summary>
public sealed record GageUsagePage(IReadOnlyList<UsageLogEntryDto> Items, int Total);
