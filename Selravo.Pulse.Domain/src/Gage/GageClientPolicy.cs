namespace Selravo.Pulse.Domain.Gage;

/// <summary>
/// A Gage policy for clients.
/// </summary>
public sealed class GageClientPolicy : GagePolicy;
