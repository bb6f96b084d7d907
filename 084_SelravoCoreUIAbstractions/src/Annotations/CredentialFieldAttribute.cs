namespace Selravo.Core.UI.Annotations;

/// <summary>
/// Marks a secret: the stored value is never sent back, only whether one is set.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class CredentialFieldAttribute : Attribute
{
    /// <summary>Name of the property that reports whether a value is stored.</summary>
    public string? IsSet { get; set; }

    /// <summary>Name of the property whose value decides whether this secret applies.</summary>
    public string? SetWhen { get; set; }

    /// <summary>The value of <see cref="SetWhen"/> at which this secret applies.</summary>
    public string? SetWhenEquals { get; set; }

    /// <summary>Files the picker offers when the secret is a file.</summary>
    public FilePickerScopes FilePickerScope { get; set; }
}
