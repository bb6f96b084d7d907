namespace Selravo.Explorer.Source.Abstractions.Interfaces;

/// <summary>
/// Implemented by a source that needs to accept old config keys (e.g. from a renamed appsettings section)
/// and pass them through to the new config without losing values.
/// Keys must use the same format as config storage: "LatestVersion" and "Servers:0:Host" (root then nested path).
/// </summary>
public interface ILegacyConfigKeys
{
  /// <summary>Keys that belong to the section but are not part of ConfigModelType (e.g. from old appsettings section name).</summary>
  IReadOnlyList<string> LegacyConfigKeys { get; }
}
