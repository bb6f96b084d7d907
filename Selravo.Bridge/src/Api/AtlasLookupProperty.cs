/*
 * Defines an immutable value pairing a Uri string with a Label string.
 */
namespace Selravo.Bridge.Api;

/// <summary>
/// Two instances are equal only when both Uri and Label match.
/// </summary>
public sealed record AtlasLookupProperty(string Uri, string Label);
