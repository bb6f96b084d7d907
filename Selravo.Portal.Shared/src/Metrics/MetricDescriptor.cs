using System;
using System.Collections.Generic;
using System.Linq;

namespace Selravo.Portal.Shared.Metrics;

/// <summary>
/// How a row's value is derived — what the pill shows and what name the chart
/// carries. A metric either reports on its own (<see cref="Key"/> is the store
/// metric plotted directly) or <i>composes</i> a set of store metrics
/// (<see cref="Composes"/>).
/// </summary>
/// <remarks>
/// <c>Composes</c> defaults null, so every existing construction and
/// deserialization site stays valid and a plain value still means "plot what
/// the store calls this".
/// </remarks>
/// <param name="Key">
/// The own store metric this row reports when <paramref name="Composes"/> is
/// null, and the response name the dashboard carries and charts either way.
/// </param>
/// <param name="Windowed">
/// Whether a window can meaningfully total the value over or it plots whatever
/// it reports outright.
/// </param>
/// <param name="Composes">
/// The store metrics this row is derived from, or null when it plots
/// <paramref name="Key"/> outright.
/// </param>
public readonly record struct MetricDescriptor(
    string Key,
    bool Windowed,
    string[]? Composes = null)
{
    /// <summary>
    /// The store metrics this row is derived from: its own
    /// <see cref="Composes"/> when composed, otherwise its own
    /// <see cref="Key"/>.
    /// </summary>
    public IReadOnlyList<string> Contributors =>
        Composes is { Length: > 0 } parts
            ? parts
            : [Key];

    /// <summary>True when this row is derived from a non-empty <see cref="Composes"/> list.</summary>
    public bool IsComposed => Composes is { Length: > 0 };

    /// <summary>
    /// Value equality by key, windowing and contributors, so a plain row and
    /// one composing only its own key compare equal.
    /// </summary>
    public bool Equals(MetricDescriptor other) =>
        string.Equals(Key, other.Key, StringComparison.Ordinal)
        && Windowed == other.Windowed
        && Contributors.SequenceEqual(other.Contributors, StringComparer.Ordinal);

    /// <summary>
    /// Hashes the same three parts Equals compares, walking Contributors rather than Composes, so a
    /// plain row and one composing only its own key land in the same bucket as well as comparing
    /// equal.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        // Ordinal here matches the ordinal comparison in Equals; a culture or case-insensitive
        // hash could split values that Equals treats as one.
        hash.Add(Key, StringComparer.Ordinal);
        hash.Add(Windowed);
        // Contributors are hashed in order because SequenceEqual is order-sensitive: ["A","B"] and
        // ["B","A"] are different descriptors.
        foreach (var contributor in Contributors)
            hash.Add(contributor, StringComparer.Ordinal);
        return hash.ToHashCode();
    }
}
