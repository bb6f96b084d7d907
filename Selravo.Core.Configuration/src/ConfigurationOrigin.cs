namespace Selravo.Core.Configuration;

/// <summary>
/// Where a single configuration key's effective value came from. Editable origins write back;
/// the others show the value and disable the field.
/// </summary>
public readonly record struct ConfigurationOrigin(ConfigurationOriginKind Kind, string Provider)
{
  /// <summary>True when this origin is editable (a default or a file value).</summary>
  public bool Editable => Kind is ConfigurationOriginKind.Default or ConfigurationOriginKind.File;
}
