namespace Selravo.Pulse.Domain.Gage;

/// <summary>A per-user budget override. Every knob inherits from <see cref="GagePolicy"/>.</summary>
public sealed class GageUserPolicy : GagePolicy;
