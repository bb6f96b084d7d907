namespace Selravo.Core.Configuration;

/// <summary>One configuration key, its effective value and where that value came from.</summary>
public sealed class InstanceConfigurationRowDto
{
    /// <summary>The configuration path, e.g. <c>Logs</c>.</summary>
    public string Key { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public string Group { get; set; } = string.Empty;

    /// <summary>The effective value; null when blank.</summary>
    public string? Value { get; set; }

    /// <summary>The <see cref="ConfigurationOriginKind"/> name of the value's source.</summary>
    public string Origin { get; set; } = string.Empty;

    /// <summary>What a computed value was derived from, when it is one.</summary>
    public string? DerivedFrom { get; set; }

    /// <summary>Whether the value can be changed where it is shown.</summary>
    public bool Editable { get; set; }
}
