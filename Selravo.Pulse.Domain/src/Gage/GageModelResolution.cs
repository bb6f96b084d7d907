namespace Selravo.Pulse.Domain.Gage;

/// <summary>
/// A logical model resolved to the provider instance that serves it.
/// </summary>
public readonly record struct GageModelResolution( GageProvider Provider, LogicalModel Model );
