namespace Selravo.Atlas.Shared.Templates;

/// <summary>
/// Parameter type for template parameters.
/// </summary>
public enum TemplateParameterType
{
    /// <summary>
    /// Values follow declaration order; append new types at the end to keep existing numeric
    /// values.
    /// </summary>
    String,
    Int,
    Long,
    Guid,
    Bool,
    Path
}
