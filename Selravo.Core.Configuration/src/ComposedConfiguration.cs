namespace Selravo.Core.Configuration;

/// <summary>
/// The outcome of a compose: the composed document's text and whether an overlay was actually applied.
/// </summary>
public sealed record ComposedConfiguration(string Json, bool OverlayApplied);
