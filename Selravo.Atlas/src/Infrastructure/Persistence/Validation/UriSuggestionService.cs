/*
 * Proposes the closest known URI for one that was not found, judged by edit distance. Suggest
 * scores each candidate with a Levenshtein distance capped at the configured maximum. It also
 * requires that distance to be a small share of the longer string's length, and keeps the nearest
 * candidate that passes both tests.
 */
using System;
using System.Collections.Generic;

namespace Selravo.Atlas.Infrastructure.Persistence.Validation;

public sealed class UriSuggestionService : IUriSuggestionService
{
    public const int DefaultMaxDistance = 3;
    /// <summary>
    /// Largest accepted ratio of edits to the length of the longer string.
    /// </summary>
    public const double DefaultMaxLengthRatio = 0.34;

    private readonly int _maxDistance;
    private readonly double _maxLengthRatio;

    public UriSuggestionService(
        int maxDistance = DefaultMaxDistance,
        double maxLengthRatio = DefaultMaxLengthRatio)
    {
        if (maxDistance < 0) throw new ArgumentOutOfRangeException(nameof(maxDistance));
        if (maxLengthRatio <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxLengthRatio));

        _maxDistance = maxDistance;
        _maxLengthRatio = maxLengthRatio;
    }

    public string? Suggest(
        string wrongUri,
        IEnumerable<string> candidates,
        SuggestionKind kind = SuggestionKind.Any)
    {
        if (string.IsNullOrEmpty(wrongUri) || candidates is null) return null;

        string? best = null;
        int bestDist = int.MaxValue;

        foreach (var candidate in candidates)
        {
            if (string.IsNullOrEmpty(candidate)) continue;
            if (string.Equals(candidate, wrongUri, StringComparison.Ordinal)) continue;

            // A negative distance means the cap was exceeded.
            var dist = LevenshteinDistance(wrongUri, candidate, _maxDistance);
            if (dist < 0) continue;

            var maxLen = Math.Max(wrongUri.Length, candidate.Length);
            if (maxLen == 0) continue;

            // E.g. 3 edits against a 12-character string gives 0.25 and passes; 3 edits against 8
            // characters gives 0.375 and is dropped.
            if ((double)dist / maxLen > _maxLengthRatio) continue;

            // The strict comparison keeps the earliest candidate on a tie.
            if (dist < bestDist)
            {
                bestDist = dist;
                best = candidate;
            }
        }

        return best;
    }

    /// <summary>
    /// Two-row Levenshtein distance that returns -1 as soon as the result must exceed cap; "kitten"
    /// to "sitting" is 3, so with cap 2 it returns -1.
    /// </summary>
    internal static int LevenshteinDistance(string a, string b, int cap)
    {
        if (a == b) return 0;
        if (a.Length == 0) return b.Length > cap ? -1 : b.Length;
        if (b.Length == 0) return a.Length > cap ? -1 : a.Length;

        // Each unit of length difference costs at least one edit, so a gap above cap is rejected
        // without filling the table.
        if (Math.Abs(a.Length - b.Length) > cap) return -1;

        var prev = new int[b.Length + 1];
        var curr = new int[b.Length + 1];

        for (int j = 0; j <= b.Length; j++)
            prev[j] = j;

        for (int i = 1; i <= a.Length; i++)
        {
            curr[0] = i;
            int rowMin = curr[0];

            for (int j = 1; j <= b.Length; j++)
            {
                int substitutionCost = a[i - 1] == b[j - 1] ? 0 : 1;
                int deletion = prev[j] + 1;
                int insertion = curr[j - 1] + 1;
                int substitution = prev[j - 1] + substitutionCost;

                curr[j] = Math.Min(Math.Min(deletion, insertion), substitution);
                if (curr[j] < rowMin) rowMin = curr[j];
            }

            // Row minimums never decrease, so once every entry in a row is above cap, the final
            // distance will be too.
            if (rowMin > cap) return -1;

            (prev, curr) = (curr, prev);
        }

        var result = prev[b.Length];
        return result > cap ? -1 : result;
    }
}
