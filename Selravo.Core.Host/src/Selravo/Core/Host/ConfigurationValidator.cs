/*
 * Checks an IConfiguration against a schema and returns findings instead of throwing on bad
 * values. Each expected key is test-converted to its declared kind. Each expected section is
 * checked in two ways: for a sibling whose name is a one-edit typo of the missing section, and for
 * children outside its recognised list, which get a closest-name suggestion. Both checks use a
 * case-insensitive Levenshtein distance. Results are de-duplicated by severity and key, then
 * sorted by key.
 */
using Microsoft.Extensions.Configuration;

namespace Selravo.Core.Host;

public static class ConfigurationValidator
{
    /// <summary>
    /// Largest edit distance at which a sibling counts as a misspelt section name.
    /// </summary>
    private const int NearMissDistance = 1;
    /// <summary>
    /// Largest edit distance at which a recognised child is offered as a suggestion; prefix matches
    /// are offered at any distance.
    /// </summary>
    private const int SuggestionDistance = 3;

    /// <summary>
    /// True when one key is a case-insensitive prefix of the other and their lengths differ; e.g.
    /// 'Max' and 'MaxSize' qualify, while 'Max' and 'max' do not.
    /// </summary>
    private static bool IsTruncation(string left, string right)
    {
        return left.Length != right.Length
            && (left.StartsWith(right, StringComparison.OrdinalIgnoreCase)
                || right.StartsWith(left, StringComparison.OrdinalIgnoreCase));
    }

    public static IReadOnlyList<ConfigurationFinding> Validate(IConfiguration configuration, ConfigurationSchema schema)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(schema);

        var findings = new List<ConfigurationFinding>();
        foreach (var expectation in schema.Keys)
        {
            var finding = UnusableValue(configuration, expectation);
            if (finding is not null)
            {
                findings.Add(finding);
            }
        }

        foreach (var section in schema.Sections)
        {
            findings.AddRange(NearMisses(configuration, section));
            findings.AddRange(UnrecognisedChildren(configuration, section));
        }

        // DistinctBy keeps the first finding per severity and key in collection order, so a key
        // that is both a near miss and an unrecognised child keeps only the earlier warning; the
        // ordinal sort on key is stable.
        return findings
            .DistinctBy(finding => (finding.Severity, finding.Key))
            .OrderBy(finding => finding.Key, StringComparer.Ordinal)
            .ToArray();
    }

    private static ConfigurationFinding? UnusableValue(IConfiguration configuration, ConfigurationExpectation expectation)
    {
        var value = configuration[expectation.Key];
        // A missing or empty value produces no finding.
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        if (expectation.Kind == ConfigurationValueKind.HttpUrl)
        {
            if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return new ConfigurationFinding(
                    ConfigurationFindingSeverity.Error,
                    expectation.Key,
                    $"{expectation.Key} is '{value}', which is not an endpoint URL. Kestrel needs a full address including the scheme, e.g. 'http://0.0.0.0:4511'.");
            }

            return null;
        }

        // GetValue is called only for its exception: ConfigurationBinder throws
        // InvalidOperationException when the string cannot convert, e.g. 'yes' for Boolean or
        // '1.5' for Integer. Kinds with no case here pass unchecked.
        try
        {
            switch (expectation.Kind)
            {
                case ConfigurationValueKind.Boolean:
                    _ = configuration.GetValue<bool?>(expectation.Key);
                    break;
                case ConfigurationValueKind.Integer:
                    _ = configuration.GetValue<long?>(expectation.Key);
                    break;
                case ConfigurationValueKind.Number:
                    _ = configuration.GetValue<double?>(expectation.Key);
                    break;
            }

            return null;
        }
        catch (InvalidOperationException)
        {
            return new ConfigurationFinding(
                ConfigurationFindingSeverity.Error,
                expectation.Key,
                $"{expectation.Key} is '{value}', which is not {Describe(expectation.Kind)}. "
                + "The value is being ignored and this setting is at its default.");
        }
    }

    /// <summary>
    /// Supplies the wording for the error message; the fallback arm covers kinds with no phrase of
    /// their own.
    /// </summary>
    private static string Describe(ConfigurationValueKind kind)
    {
        return kind switch
        {
            ConfigurationValueKind.Boolean => "true or false",
            ConfigurationValueKind.Integer => "a whole number",
            ConfigurationValueKind.Number => "a number",
            _ => "the expected shape",
        };
    }

    private static IEnumerable<ConfigurationFinding> NearMisses(IConfiguration configuration, ConfigurationSectionExpectation section)
    {
        // A path with no colon, or with a colon at index 0, has no parent to search, so no near
        // misses are reported.
        var separator = section.Path.LastIndexOf(':');
        if (separator <= 0)
        {
            yield break;
        }

        var parentPath = section.Path[..separator];
        var expectedLeaf = section.Path[(separator + 1)..];

        var parent = configuration.GetSection(parentPath);
        if (!parent.Exists())
        {
            yield break;
        }

        // When the expected section is present, similar-looking siblings are not reported.
        if (configuration.GetSection(section.Path).Exists())
        {
            yield break;
        }

        foreach (var child in parent.GetChildren())
        {
            // Only siblings within one edit are reported; for 'Kestrel:Endpoints', a child
            // 'Endpoint' (distance 1) warns and 'Limits' does not.
            if (EditDistance(child.Key, expectedLeaf) > NearMissDistance)
            {
                continue;
            }

            yield return new ConfigurationFinding(
                ConfigurationFindingSeverity.Warning,
                $"{parentPath}:{child.Key}",
                $"{parentPath}:{child.Key} looks like a misspelling of {section.Path}, which is the "
                + $"section Selravo reads. Nothing under {parentPath}:{child.Key} is being applied.");
        }
    }

    private static IEnumerable<ConfigurationFinding> UnrecognisedChildren(IConfiguration configuration, ConfigurationSectionExpectation section)
    {
        // A null or empty recognised list turns this check off for the section.
        if (section.RecognisedChildren is not { Count: > 0 } recognised)
        {
            yield break;
        }

        var section2 = configuration.GetSection(section.Path);
        if (!section2.Exists())
        {
            yield break;
        }

        foreach (var child in section2.GetChildren())
        {
            // Recognised names match ignoring case, like configuration keys.
            if (recognised.Contains(child.Key, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            // Picks the nearest recognised name within three edits or related by prefix, breaking
            // ties by ordinal name; e.g. 'Port' against 'Ports' and 'Host' suggests 'Ports' (1
            // edit against 2). With no candidate, the message carries no hint.
            var suggestion = recognised
                .Select(candidate => (Candidate: candidate, Distance: EditDistance(child.Key, candidate)))
                .Where(candidate => candidate.Distance <= SuggestionDistance || IsTruncation(child.Key, candidate.Candidate))
                .OrderBy(candidate => candidate.Distance)
                .ThenBy(candidate => candidate.Candidate, StringComparer.Ordinal)
                .Select(candidate => candidate.Candidate)
                .FirstOrDefault();

            yield return new ConfigurationFinding(
                ConfigurationFindingSeverity.Warning,
                $"{section.Path}:{child.Key}",
                $"{section.Path}:{child.Key} is not a setting Selravo reads, so it is being ignored."
                + (suggestion is null ? string.Empty : $" Did you mean {suggestion}?"));
        }
    }

    /// <summary>
    /// Levenshtein distance kept in two rolling rows: previous holds the prior row, current is
    /// filled from the insert, delete and substitute costs, and then the arrays swap.
    /// </summary>
    private static int EditDistance(string left, string right)
    {
        // Case-folded, because configuration keys are case-insensitive and
        // "sourceIngestWakeOldest" against "SourceIngestWakeOldest" is not a
        // one-character typo just because of the capital.
        left = left.ToUpperInvariant();
        right = right.ToUpperInvariant();
        // Equal strings, and an empty side, return before any table is built.
        if (left == right)
        {
            return 0;
        }

        if (left.Length == 0)
        {
            return right.Length;
        }

        if (right.Length == 0)
        {
            return left.Length;
        }

        var previous = new int[right.Length + 1];
        var current = new int[right.Length + 1];
        for (var column = 0; column <= right.Length; column++)
        {
            previous[column] = column;
        }

        for (var row = 1; row <= left.Length; row++)
        {
            current[0] = row;
            for (var column = 1; column <= right.Length; column++)
            {
                current[column] = Math.Min(Math.Min(previous[column] + 1, current[column - 1] + 1),
                    previous[column - 1] + (left[row - 1] == right[column - 1] ? 0 : 1));
            }

            (previous, current) = (current, previous);
        }

        // After the final swap, previous holds the last row, so its last cell is the full
        // distance; e.g. 'ENDPOINT' to 'ENDPOINTS' gives 1.
        return previous[right.Length];
    }
}
