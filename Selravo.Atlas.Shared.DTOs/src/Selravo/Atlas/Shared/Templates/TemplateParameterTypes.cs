namespace Selravo.Atlas.Shared.Templates;

/// <summary>
/// Type tags of template placeholders (the lower-case names written in <c>[Name:type]</c>) and the
/// regex each type matches inside a binding path.
/// </summary>
public static class TemplateParameterTypes
{
    /// <summary>
    /// Parses a type tag such as <c>int</c> or <c>path</c>, ignoring case. A null, numeric or
    /// unknown tag is refused.
    /// </summary>
    public static bool TryParse(string? tag, out TemplateParameterType type)
    {
        foreach (var candidate in Enum.GetValues<TemplateParameterType>())
        {
            if (string.Equals(tag, candidate.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                type = candidate;
                return true;
            }
        }

        type = default;
        return false;
    }

    /// <summary>
    /// The regex for one placeholder of the type, without anchors or group. Every type but
    /// <see cref="TemplateParameterType.Path"/> stays within one segment; a path matches the rest
    /// of the binding path across slashes.
    /// </summary>
    public static string MatchPattern(TemplateParameterType type) => type switch
    {
        TemplateParameterType.String => "[^/]+",
        TemplateParameterType.Int => "-?[0-9]+",
        TemplateParameterType.Long => "-?[0-9]+",
        TemplateParameterType.Guid => "[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}",
        TemplateParameterType.Bool => "(?i:true|false)",
        TemplateParameterType.Path => ".+",
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Unknown template parameter type.")
    };
}
