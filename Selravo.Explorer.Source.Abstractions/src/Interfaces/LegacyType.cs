namespace Selravo.Explorer.Source.Abstractions.Interfaces;

/// <summary>
/// A legacy type reference: an optional version and name.
/// </summary>
public sealed record LegacyType(int? Version, string? Name);
