namespace Selravo.Atlas.Presentation.API.I3x;

/// <summary>
/// A decoded <c>elementId</c>: the domain and the bare id within it.
/// </summary>
internal readonly record struct I3xRef(string Domain, string BareId);
