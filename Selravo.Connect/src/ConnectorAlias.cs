using System.Text;

namespace Selravo.Connect;

/// <summary>
/// The host-wide alias rule: an alias stands in for a record's id, so no two records may hold the
/// same alias (compared without regard to case), and an alias may not be another record's id.
/// </summary>
public static class ConnectorAlias
{
    /// <summary>
    /// Null when <paramref name="alias"/> may be given to the record <paramref name="excludeId"/> (null for a
    /// new record); otherwise the refusal. <paramref name="kind"/> names the record kind in the message.
    /// </summary>
    public static string? ValidateAssignable(string? alias, IReadOnlyList<AliasHolder> holders, string? excludeId, string kind)
    {
        if (string.IsNullOrWhiteSpace(alias))
            return null;

        foreach (var holder in holders)
        {
            if (excludeId is not null && string.Equals(holder.Id, excludeId, StringComparison.Ordinal))
                continue;
            if (string.Equals(holder.Alias, alias, StringComparison.OrdinalIgnoreCase))
                return $"Alias '{alias}' is already used by {kind} '{Label(holder)}'.";
            if (string.Equals(holder.Id, alias, StringComparison.OrdinalIgnoreCase))
                return $"Alias '{alias}' is the id of {kind} '{Label(holder)}'.";
        }

        return null;
    }

    /// <summary>
    /// An alias minted from a display name: lower case, runs of other characters as one '-', with
    /// "-2", "-3", ... appended until it is not in <paramref name="taken"/>.
    /// </summary>
    public static string Derive(string? name, IReadOnlyCollection<string> taken)
    {
        var sb = new StringBuilder();
        foreach (var c in (name ?? string.Empty).Trim().ToLowerInvariant())
        {
            if (char.IsAsciiLetterOrDigit(c))
                sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '-')
                sb.Append('-');
        }

        var stem = sb.ToString().Trim('-');
        if (stem.Length == 0)
            stem = "alias";

        var used = new HashSet<string>(taken, StringComparer.OrdinalIgnoreCase);
        var candidate = stem;
        for (var n = 2; used.Contains(candidate); n++)
            candidate = $"{stem}-{n}";
        return candidate;
    }

    /// <summary>Aliases held by more than one record, each with its holders.</summary>
    public static IReadOnlyList<AliasDuplicateGroup> Duplicates(IReadOnlyList<AliasHolder> holders) =>
        holders
            .Where(h => !string.IsNullOrWhiteSpace(h.Alias))
            .GroupBy(h => h.Alias!, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .Select(g => new AliasDuplicateGroup(g.Key, g.ToList()))
            .ToList();

    private static string Label(AliasHolder holder) =>
        string.IsNullOrWhiteSpace(holder.Name) ? holder.Id : holder.Name;
}
