namespace Selravo.Atlas.Application.Git;

/// <summary>
/// Validation of a Git reference name: forbidden characters, control characters, leading/trailing `/`,
/// `..`, `//`, `.lock` segments, a leading `-`, a trailing `.`, a `@{` sequence, or exactly `@`.
/// </summary>
public static class GitRefName
{
    private static readonly char[] ForbiddenChars = ['\\', '~', '^', ':', '?', '*', '[', ' '];

    /// <summary>
    /// Null when the name is a valid Git reference name; otherwise a human-readable reason, suitable for
    /// surfacing as a Validation error's detail.
    /// </summary>
    public static string? Validate(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "A branch name cannot be empty.";
        if (name == "@") return "A branch name cannot be '@'.";
        // The checks run in this order, so a name breaking several rules reports only the first
        // one here.
        if (name.Contains("@{", StringComparison.Ordinal)) return "A branch name cannot contain '@{'.";
        if (name.Contains("..", StringComparison.Ordinal)) return "A branch name cannot contain '..'.";
        if (name.Contains("//", StringComparison.Ordinal)) return "A branch name cannot contain '//'.";
        foreach (var ch in ForbiddenChars)
            if (name.Contains(ch)) return $"A branch name cannot contain {(ch == ' ' ? "a space" : $"'{ch}'")}.";
        // Control characters include tab and newline, which whitespace checks alone would let
        // through inside a name.
        if (name.Any(char.IsControl)) return "A branch name cannot contain control characters.";
        if (name.StartsWith('/') || name.EndsWith('/')) return "A branch name cannot begin or end with '/'.";
        if (name.StartsWith('-')) return "A branch name cannot begin with '-'.";
        if (name.EndsWith('.')) return "A branch name cannot end with '.'.";
        // Each '/' part is checked on its own, so "a/.b" and "a.lock/b" fail even though the whole
        // name neither starts with '.' nor ends with ".lock".
        foreach (var segment in name.Split('/'))
        {
            if (segment.StartsWith('.')) return "No part of a branch name may begin with '.'.";
            if (segment.EndsWith(".lock", StringComparison.Ordinal)) return "No part of a branch name may end with '.lock'.";
        }
        return null;
    }

    public static bool IsValid(string name) => Validate(name) is null;
}
