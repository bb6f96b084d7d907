namespace Selravo.Core.Configuration.Abstractions;

/// <summary>A name a plug-in type was stored under before it was renamed.</summary>
/// <param name="Version">The schema version the old name was last written at, when known.</param>
/// <param name="Name">The retired type name.</param>
public sealed record LegacyPluginType(int? Version, string Name);
