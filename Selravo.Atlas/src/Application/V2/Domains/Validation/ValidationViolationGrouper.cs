namespace Selravo.Atlas.Application.V2.Domains.Validation;

/// <summary>
/// Server-side packaging for the validation-status response. It caps the flat violation list at
/// <see cref="MaxViolations"/>. It groups every violation by (rule, severity, file, defIndex or
/// pointer), with the defIndex taken from the pointer only for instance-map-shaped files. Groups
/// are ordered worst-first and capped at <see cref="MaxGroups"/>, and omitted counts are
/// reported for both lists.
/// </summary>
public static class ValidationViolationGrouper
{
    /// <summary>Hard cap on the flat violations list.</summary>
    public const int MaxViolations = 500;

    /// <summary>Hard cap on the structured groups.</summary>
    public const int MaxGroups = 1000;

    // Distinct example messages kept per group; the group's Count stays complete.
    private const int MaxMessagesPerGroup = 3;

    private const string InstancesPrefix = "instances/";
    private const string InstancesSegment = "/instances/";

    /// <summary>
    /// Groups and caps one validation result's projected violations.
    /// </summary>
    public static ValidationViolationGrouping Group(
        IReadOnlyList<ValidationViolationDto> violations)
    {
        // Only the flat list is capped; grouping below walks all violations so group counts stay
        // complete.
        IReadOnlyList<ValidationViolationDto> capped = violations.Count > MaxViolations
            ? violations.Take(MaxViolations).ToArray()
            : violations;
        // Example: 620 violations give 500 kept and 120 omitted.
        var omittedViolations = violations.Count - capped.Count;

        var builders = new Dictionary<GroupKey, GroupBuilder>();
        // Records first-seen order so the sort ties are resolved from a stable input sequence.
        var order = new List<GroupKey>();

        foreach (var violation in violations)
        {
            var defIndex = DefIndexOf(violation.FilePath, violation.JsonPointer);
            // When a defIndex is found the pointer is dropped from the key, folding all pointers
            // within one def into one group.
            var key = defIndex.HasValue
                ? new GroupKey(violation.RuleId, violation.Severity, violation.FilePath, defIndex, null)
                : new GroupKey(violation.RuleId, violation.Severity, violation.FilePath, null, violation.JsonPointer);

            if (builders.TryGetValue(key, out var builder))
            {
                builder.Add(violation);
            }
            else
            {
                builders[key] = new GroupBuilder(violation, defIndex);
                order.Add(key);
            }
        }

        // Errors sort before warnings, then other severities, then larger counts; ordinal
        // tie-breakers keep the order deterministic.
        var groups = order
            .Select(k => builders[k].ToDto())
            .OrderBy(g => SeverityRank(g.Severity))
            .ThenByDescending(g => g.Count)
            .ThenBy(g => g.RuleId, StringComparer.Ordinal)
            .ThenBy(g => g.FilePath, StringComparer.Ordinal)
            .ThenBy(g => g.JsonPointer, StringComparer.Ordinal)
            .ToList();

        // Groups are capped after sorting, so the omitted groups are always the least severe and
        // smallest.
        var kept = groups.Count <= MaxGroups ? groups : groups.Take(MaxGroups).ToList();

        return new ValidationViolationGrouping(capped, kept, omittedViolations, groups.Count - kept.Count);
    }

    /// <summary>
    /// Any severity other than Error or Warning ranks last.
    /// </summary>
    private static int SeverityRank(string severity) => severity switch
    {
        "Error" => 0,
        "Warning" => 1,
        _ => 2,
    };

    // Leading numeric pointer segment, only for instance-map-shaped files. Other array pointers
    // keep their own groups: folding them all under defIndex 0 would erase per-file grouping.
    internal static int? DefIndexOf(string filePath, string jsonPointer)
    {
        if (filePath is null || !IsInstanceMapShaped(filePath))
        {
            return null;
        }

        // Only pointers starting with '/' are parsed; an empty pointer refers to the whole
        // document and gets no index.
        if (jsonPointer is not { Length: > 0 } || jsonPointer[0] != '/')
        {
            return null;
        }

        var body = jsonPointer.AsSpan(1);
        var slash = body.IndexOf('/');
        // Example: "/12/name" yields "12", and "/3" yields "3".
        var first = slash < 0 ? body : body[..slash];

        if (first.Length == 0)
        {
            return null;
        }

        // This digit-only check rejects signs and whitespace that int.TryParse would otherwise
        // accept.
        for (var i = 0; i < first.Length; i++)
        {
            var c = first[i];

            if (c is < '0' or > '9')
            {
                return null;
            }
        }

        // TryParse still fails on an all-digit segment too large for int, which then gets no
        // index.
        return int.TryParse(first, out var idx) ? idx : null;
    }

    /// <summary>
    /// Matches a path either starting with "instances/" or containing "/instances/" anywhere.
    /// </summary>
    private static bool IsInstanceMapShaped(string filePath) =>
        filePath.StartsWith(InstancesPrefix, StringComparison.Ordinal)
        || filePath.Contains(InstancesSegment, StringComparison.Ordinal);

    private readonly record struct GroupKey(
        string RuleId,
        string Severity,
        string FilePath,
        int? DefIndex,
        string? JsonPointer);

    private sealed class GroupBuilder
    {
        private readonly string _ruleId;
        private readonly string _severity;
        private readonly string _filePath;
        private readonly int? _defIndex;
        private readonly string _jsonPointer;
        private string? _suggestion;
        private int _count;
        private readonly List<string> _messages = new List<string>();
        private readonly HashSet<string> _seenMessages = new HashSet<string>(StringComparer.Ordinal);

        public GroupBuilder(ValidationViolationDto first, int? defIndex)
        {
            _ruleId = first.RuleId;
            _severity = first.Severity;
            _filePath = first.FilePath;
            _defIndex = defIndex;
            // The group keeps the first violation's pointer even when later members with other
            // pointers join it by defIndex.
            _jsonPointer = first.JsonPointer;
            Add(first);
        }

        public void Add(ValidationViolationDto violation)
        {
            // Count adds Occurrences rather than 1, so a single violation may stand for many.
            _count += violation.Occurrences;

            // Messages are deduplicated ordinally and only the first three distinct ones are kept.
            if (_messages.Count < MaxMessagesPerGroup && _seenMessages.Add(violation.Message))
            {
                _messages.Add(violation.Message);
            }

            // The first non-null suggestion seen is kept.
            _suggestion ??= violation.Suggestion;
        }

        public ValidationViolationGroupDto ToDto() =>
            new ValidationViolationGroupDto(
                _ruleId,
                _severity,
                _filePath,
                _defIndex,
                _jsonPointer,
                _count,
                _messages.ToArray(),
                _suggestion);
    }
}
