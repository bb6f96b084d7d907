namespace Selravo.Core.Host;

/// <summary>
/// How a configured value parsed against its declared kind.
/// </summary>
public enum ConfigurationValueKind
{
    /// <summary>
    /// Integer and Number are separate kinds, so a whole-number check differs from a general
    /// numeric one.
    /// </summary>
    Boolean,
    Integer,
    Number,
    HttpUrl
}
