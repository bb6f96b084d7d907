namespace Selravo.Core.UI.Schema;

/// <summary>An option in a select / radio / dropdown field.</summary>
public class PropertyOptionValue
{
    public string Text { get; set; } = string.Empty;
    /// <summary>
    /// Typed as object so options can carry enums, numbers or strings.
    /// </summary>
    public object? Value { get; set; }
    public string? Description { get; set; }
}
