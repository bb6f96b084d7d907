using System.Collections.Generic;

namespace Selravo.Core.UI.Schema;

/// <summary>
/// Declarative validator appended to <see cref="PropertyMetadata.Validators"/>.
/// </summary>
public class PropertyValidator
{
    /// <summary>Validator kind (e.g. <c>range</c>, <c>minlength</c>, <c>integer</c>, <c>unique</c>).</summary>
    public string Kind { get; set; } = string.Empty;

    /// <summary>Kind-specific argument bag.</summary>
    public Dictionary<string, object>? Args { get; set; }

    /// <summary>Optional severity tag (e.g. <c>warning</c>, <c>error</c>).</summary>
    public string? Severity { get; set; }

    /// <summary>Pre-formatted message.</summary>
    public string? Message { get; set; }
}
