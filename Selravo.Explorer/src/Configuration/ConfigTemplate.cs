namespace Selravo.Explorer.Configuration;

/// <summary>
/// A shipped configuration template: its base document and the optional overlay for the
/// current environment.
/// </summary>
internal sealed record ConfigTemplate(string RelativeName, string BaseJson, string? OverlayJson)
{
    /// <summary>The template's file name, without its folder.</summary>
    public string FileName => Path.GetFileName(RelativeName);
}
