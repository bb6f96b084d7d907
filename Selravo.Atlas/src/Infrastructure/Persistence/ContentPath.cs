namespace Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// Forward-slash normalisation and relative-path resolution for the opaque logical-path Id space a
/// <see cref="IContentSource"/> enumerates — the same normalisation every git-rooted source applies over
/// its content (Treefish <c>SubstrateContentTree.NormalisePath</c>'s precedent: backslash→slash,
/// <c>.</c>/<c>..</c> segment collapsing, no absolute-path or leading-traversal cleverness — a
/// leading <c>..</c> simply drops, since logical paths are repo-relative and never climb out of it).
/// </summary>
public static class ContentPath
{
    /// <summary>
    /// Normalises <paramref name="logicalPath"/>: backslashes → forward slashes, <c>.</c> segments
    /// dropped, <c>..</c> segments folded against the preceding segment (a leading <c>..</c> with
    /// nothing to fold against is dropped rather than climbing out of the snapshot). Idempotent.
    /// </summary>
    public static string Normalize(string logicalPath)
    {
        // Null is also returned as the empty string, not thrown on.
        if (string.IsNullOrEmpty(logicalPath))
            return string.Empty;

        var forward = logicalPath.Replace('\\', '/');
        var segments = forward.Split('/');
        var stack = new List<string>(segments.Length);

        foreach (var segment in segments)
        {
            // Empty segments are dropped, so leading, trailing and doubled slashes all vanish.
            // Example: "/a//b/" becomes "a/b".
            if (segment.Length == 0 || segment == ".")
                continue;
            if (segment == "..")
            {
                // Example: "../a/../b" becomes "b". A ".." with nothing before it is ignored.
                if (stack.Count > 0)
                    stack.RemoveAt(stack.Count - 1);
                continue;
            }
            stack.Add(segment);
        }

        return string.Join('/', stack);
    }

    /// <summary>
    /// Resolves <paramref name="reference"/> relative to <paramref name="fromFileLogicalPath"/> — a
    /// forward-slash logical path, normalised. Used by <c>OntologyStore.LoadLibrary(IContentSource, string)</c>
    /// to anchor per-Library-file namespace-reference resolution (e.g. <c>domains/_libraries/&lt;Library&gt;/Ontology/&lt;Library&gt;.tbo</c>)
    /// against the Library's own root.
    /// </summary>
    public static string ResolveRelative(string fromFileLogicalPath, string reference)
    {
        var normalised = Normalize(fromFileLogicalPath);
        var slash = normalised.LastIndexOf('/');
        // A path with no slash sits at the root, so the reference is used on its own.
        var dir = slash < 0 ? string.Empty : normalised[..slash];
        // Example: from "lib/Ontology/X.tbo" with reference "../Y.tbo", the result is "lib/Y.tbo".
        var combined = dir.Length == 0 ? reference : $"{dir}/{reference}";
        return Normalize(combined);
    }
}
