namespace Selravo.Atlas.Application.Libraries;

/// <summary>
/// Read-only system libraries embedded with the application.
/// </summary>
public static class SystemLibraries
{
    /// <summary>
    /// Embedded library file names, including the .jsonld extension.
    /// </summary>
    public static readonly IReadOnlyList<string> EmbeddedFileNames = ["atlas-core.jsonld"];

    /// <summary>Returns true when <paramref name="libraryName"/> matches an embedded library.</summary>
    public static bool IsReadOnly(string libraryName)
    {
        // Blank names are never read-only, so they fall through to whatever validation the caller
        // applies.
        if (string.IsNullOrWhiteSpace(libraryName))
        {
            return false;
        }

        foreach (var fileName in EmbeddedFileNames)
        {
            // Strips the extension, so "atlas-core.jsonld" gives "atlas-core"; every entry must
            // end in ".jsonld" or this cuts the wrong characters.
            var baseName = fileName[..^".jsonld".Length];
            // Both the bare name and the file name match, ignoring case, so "ATLAS-CORE" is also
            // read-only.
            if (string.Equals(libraryName, baseName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(libraryName, fileName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}
