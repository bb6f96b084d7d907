namespace Selravo.Core.UI.Schema;

/// <summary>A group of a property panel; fields name it through <see cref="PropertyMetadata.Group"/>.</summary>
public class PropertyGroup
{
    public string Name  { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public int Order    { get; set; }
}
