namespace Selravo.Core.Agent.Providers;

/// <summary>
/// Pulse's license state for the pinned catalog, as Pulse reports it: just enough for the assistant to be
/// marked unavailable with a specific reason instead of silently vanishing.
/// </summary>
/// <param name="State">Pulse's license state.</param>
/// <param name="GraceEndsAtUtc">When a grace period ends, or null when none applies.</param>
/// <param name="GageEntitled">True only while Pulse currently sees Gage as entitled to offer models.</param>
public sealed record GagePulseLicense(GagePulseLicenseState State, DateTime? GraceEndsAtUtc, bool GageEntitled);
