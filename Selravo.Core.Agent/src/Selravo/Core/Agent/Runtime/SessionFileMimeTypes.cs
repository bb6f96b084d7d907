namespace Selravo.Core.Agent.Runtime;

/// <summary>
/// Best-effort MIME type resolution for session file extensions, used by the session file store
/// and by chat references (images and PDFs are sent to the model as content).
/// </summary>
internal static class SessionFileMimeTypes
{
    private static readonly Dictionary<string, string> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"]  = "image/png",
        [".jpg"]  = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"]  = "image/gif",
        [".webp"] = "image/webp",
        [".pdf"]  = "application/pdf",
        [".md"]   = "text/markdown",
        [".txt"]  = "text/plain",
        [".log"]  = "text/plain",
        [".json"] = "application/json",
        [".csv"]  = "text/csv",
        [".xml"]  = "application/xml",
        [".yaml"] = "application/yaml",
        [".yml"]  = "application/yaml"
    };

    /// <summary>
    /// Lookup is case-insensitive. An unknown or empty extension gets the octet-stream default.
    /// </summary>
    public static string ResolveByExtension(string extension) =>
        ByExtension.GetValueOrDefault(extension, "application/octet-stream");
}
