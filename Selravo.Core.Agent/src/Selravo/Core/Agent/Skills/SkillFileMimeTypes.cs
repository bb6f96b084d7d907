/*
 * Maps a file extension to a MIME type for skill files, ignoring case. Any extension not in the
 * table maps to "application/octet-stream".
 */
namespace Selravo.Core.Agent.Skills;

/// <summary>
/// Best-effort MIME type resolution for skill file extensions, used by the skill file store.
/// </summary>
internal static class SkillFileMimeTypes
{
    /// <summary>
    /// Keys carry the leading dot, matching the form of Path.GetExtension and FileInfo.Extension,
    /// so ".YML" also resolves to application/yaml.
    /// </summary>
    private static readonly Dictionary<string, string> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".md"]   = "text/markdown",
        [".txt"]  = "text/plain",
        [".json"] = "application/json",
        [".csv"]  = "text/csv",
        [".xml"]  = "application/xml",
        [".yaml"] = "application/yaml",
        [".yml"]  = "application/yaml",
        [".pdf"]  = "application/pdf",
        [".py"]   = "text/x-python",
        [".sh"]   = "application/x-sh",
        [".js"]   = "text/javascript",
        [".ps1"]  = "application/x-powershell"
    };

    /// <summary>
    /// An empty extension or one that is not listed, such as ".exe", falls back to the generic
    /// binary type.
    /// </summary>
    public static string ResolveByExtension(string extension) =>
        ByExtension.GetValueOrDefault(extension, "application/octet-stream");
}
