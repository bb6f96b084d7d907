using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.Sql.Core;

/// <summary>
/// Cross-checks a <b>single</b> subscription for a likely authoring mistake. Static only.
/// </summary>
/// <remarks>
/// Every finding is a <b>warning</b>. None of these is provably wrong -
/// <c>SELECT COUNT(*) FROM Plant</c> legitimately uses no source column - but each is the shape of a
/// likely defect that can only be surfaced, not prevented.
/// </remarks>
public static class SqlEgressValidator
{
    private const string SourceToken = "{{source}}";

    /// <summary>Validates one subscription, prefixing every finding with its name for identification.</summary>
    /// <param name="s">The subscription to check.</param>
    /// <param name="subscriptionName">The subscription's key, used to identify it in the findings; <see langword="null"/> to omit it.</param>
    public static IReadOnlyList<string> Validate(SqlEgressSubscriptionOptions s, string? subscriptionName = null)
    {
        var findings = new List<string>();
        var identity = EgressSubscriptionValidation.Describe(s.Mode, s.TypeUri, s.InstanceUri, s.PropertyUri, subscriptionName);

        // Everything below reads the Sql, so an empty one ends the subscription's check: reporting a
        // complaint about each value it does not contain on top of "Sql is empty" is noise, not help.
        if (string.IsNullOrWhiteSpace(s.Sql))
        {
            // Returns early: every later check reads Sql, and a blank statement would add one
            // finding per check.
            findings.Add($"{identity}: Sql is empty; nothing will be written for this subscription.");
            return findings;
        }

        // {{source}} may never appear at all - a CREATE TABLE is a complete statement.
        var readsSource = s.Sql.Contains(SourceToken, StringComparison.Ordinal);

        if (!readsSource)
        {
            // Ordinal and case-sensitive: a placeholder written with different casing counts as
            // not referenced.
            findings.Add(
                $"{identity}: the Sql never references {SourceToken}, so it never reads the batch. It will run once per rowset " +
                "with the same effect every time. This is only correct for pure DDL.");
        }

        if (s.Mode == SubscriptionMode.TypeDescription)
        {
            // The description is a fixed leaf table; SourceColumns feed value-row properties and have
            // nothing to feed here.
            if (s.SourceColumns.Count > 0)
            {
                findings.Add($"{identity}: a type description subscription binds a fixed leaf table to {SourceToken}; its SourceColumns map value-row properties and are ignored.");
            }

            // Only the mode's URIs remain to check.
            findings.AddRange(EgressSubscriptionValidation.ValidateModeUris(s.Mode, s.TypeUri, s.InstanceUri, s.PropertyUri, identity));
            // Returns before the column and flag checks, which apply only to value rows.
            return findings;
        }

        foreach (var (columnName, propertyUri) in s.SourceColumns)
        {
            // Strip a leading '@' a user might write on a source column name.
            var column = columnName.TrimStart('@');

            if (string.IsNullOrWhiteSpace(propertyUri))
            {
                findings.Add($"{identity}: source column '{column}' has an empty property URI, so the column is added to the batch source but is NULL for every row.");
            }
            else if (readsSource && !s.Sql.Contains(column, StringComparison.OrdinalIgnoreCase))
            {
                findings.Add($"{identity}: the Sql never reads column {column}, which is mapped to '{propertyUri}', so the " +
                             "property is decoded and then discarded.");
            }
        }

        // Substring test, so any text containing "update", in any letter case, triggers this
        // warning.
        if (!s.EmitFullRow && s.Sql.Contains("UPDATE", StringComparison.OrdinalIgnoreCase))
        {
            findings.Add(
                $"{identity}: EmitFullRow is off and the Sql contains an UPDATE. With deltas, unchanged cells arrive as NULL and an unconditional " +
                "SET will overwrite good stored values. Use full rows, or guard the update.");
        }

        if (!s.IncludeWatermarks && s.Sql.Contains("Watermark", StringComparison.OrdinalIgnoreCase))
        {
            findings.Add($"{identity}: the Sql references Watermark but IncludeWatermarks is false, so that column is always NULL.");
        }

        // The mode's URIs are checked even when other findings exist; all findings are reported
        // together.
        findings.AddRange(EgressSubscriptionValidation.ValidateModeUris(s.Mode, s.TypeUri, s.InstanceUri, s.PropertyUri, identity));

        return findings;
    }
}
