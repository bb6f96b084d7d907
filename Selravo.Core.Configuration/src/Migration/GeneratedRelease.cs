namespace Selravo.Core.Configuration.Migration;

/// <summary>The release this assembly was built as.</summary>
internal static class GeneratedRelease
{
    /// <summary>
    /// The release version as plain text: major, minor and patch, no prefix.
    /// </summary>
    internal const string Value = "2.0.1";
}
