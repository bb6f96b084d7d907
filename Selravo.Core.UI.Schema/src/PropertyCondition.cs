using Selravo.Core.UI.Enums;

namespace Selravo.Core.UI.Schema;

/// <summary>A condition that must hold for a field (or option) to be shown/enabled.</summary>
public class PropertyCondition
{
    /// <summary>Field id, fully qualified for nested fields (e.g. <c>Target.Mode</c>).</summary>
    public string SourceProperty { get; set; } = string.Empty;

    /// <summary>Condition operator.</summary>
    public Condition? Operator { get; set; }

    /// <summary>
    /// The comparison value. Typed as <see cref="object"/> so callers can supply an enum,
    /// a single value, or multiple values depending on the operator.
    /// </summary>
    public object? Value { get; set; }
}
