namespace Selravo.Bridge.Api;

/// <summary>
/// Thrown when an Atlas Bridge management call needs the hosting Atlas and none is
/// bound.
/// </summary>
public sealed class AtlasHostNotSetException(string message) : InvalidOperationException(message);
