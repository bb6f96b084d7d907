using System.Runtime.CompilerServices;
using System.Text;
using MessagePack;

namespace Selravo.Atlas.Shared.Pushdown;

/// <summary>
/// Shared value-equality helpers for protocol containers whose ordered payload
/// is exposed as <see cref="IReadOnlyList{T}"/>. The generated record equality
/// uses reference equality for collection-valued fields, even though these
/// DTOs intentionally vend array-backed empty/read-only instances. Keep this
/// wire-neutral: it only follows the declared element equality and preserves
/// order.
/// </summary>
internal static class PushdownEquality
{
    /// <summary>
    /// Element-wise, order-sensitive comparison used by the record Equals overrides, so two
    /// requests built from different list instances with the same keys compare equal.
    /// </summary>
    public static bool SequenceEqual<T>(
        IReadOnlyList<T> left,
        IReadOnlyList<T> right)
    {
        // Same instance, including the shared empty array behind Empty, short-circuits without
        // walking the list.
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        // Differing lengths can never match, so the loop below may index both lists with the left
        // count.
        if (left.Count != right.Count)
        {
            return false;
        }

        for (int index = 0; index < left.Count; index++)
        {
            // Uses the element type's own equality; for PushdownSortKey that is its value equality
            // over field and direction.
            if (!EqualityComparer<T>.Default.Equals(left[index], right[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Hash that agrees with SequenceEqual: equal sequences hash equally because elements are added
    /// in order.
    /// </summary>
    public static int HashSequence<T>(IReadOnlyList<T> items, Type marker)
    {
        var hash = new HashCode();
        // The marker type is mixed in first, so an empty list still contributes a fixed,
        // type-specific value.
        hash.Add(marker);
        for (int index = 0; index < items.Count; index++)
        {
            hash.Add(items[index]);
        }

        return hash.ToHashCode();
    }
}

/// <summary>
/// One ordering key of a pushed-down sort: the field plus its direction.
/// </summary>
[MessagePackObject]
public sealed record PushdownSortKey
{
    private readonly FieldRefExpr _field;
    private readonly SortDirection _direction;

    public PushdownSortKey(FieldRefExpr Field, SortDirection Direction)
    {
        _field = Field;
        _direction = Direction;
    }

    [Key(0)]
    public FieldRefExpr Field
    {
        get => _field;
        init => _field = value;
    }

    [Key(1)]
    public SortDirection Direction
    {
        get => _direction;
        init => _direction = value;
    }

    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append("PushdownSortKey");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder)) {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder) {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Field = ");
        builder.Append((object?)Field);
        builder.Append(", Direction = ");
        builder.Append(Direction);
        return true;
    }

    /// <summary>
    /// Hashes the same three things Equals compares (runtime type, field, direction), keeping equal
    /// keys in the same hash bucket.
    /// </summary>
    public override int GetHashCode() {
        return
            ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 +
            EqualityComparer<FieldRefExpr>.Default.GetHashCode(_field)) * -1521134295 +
            EqualityComparer<SortDirection>.Default.GetHashCode(_direction));
    }

    /// <summary>
    /// Requires the same runtime type as well as equal field and direction.
    /// </summary>
    public bool Equals(PushdownSortKey? other) {
        return
            ((object)this == other) ||
            (
                (object?)other != null &&
                EqualityContract == other.EqualityContract &&
                EqualityComparer<FieldRefExpr>.Default.Equals(_field, other._field) &&
                EqualityComparer<SortDirection>.Default.Equals(_direction, other._direction)
            );
    }

    private PushdownSortKey(PushdownSortKey original) {
        _field = original._field;
        _direction = original._direction;
    }

    public void Deconstruct(out FieldRefExpr Field, out SortDirection Direction) {
        Field = this.Field;
        Direction = this.Direction;
    }
}

/// <summary>
/// A pushdown request: an optional predicate subtree plus the pagination
/// channel that rides alongside it — the <see cref="SortKeys"/> and the
/// page-window <see cref="Limit"/> / <see cref="Skip"/>.
///
/// <para><see cref="Empty"/> is the canonical "nothing pushed down" value: a
/// null predicate, no sort keys, no limit, no skip.</para>
/// </summary>
[MessagePackObject]
public sealed record PushdownRequest
{
    private readonly PushdownPredicate? _predicate;
    private readonly IReadOnlyList<PushdownSortKey> _sortKeys;
    private readonly int? _limit;
    private readonly int? _skip;
    /// <summary>
    /// Canonical "nothing pushed down" request.
    /// </summary>
    public static PushdownRequest Empty { get; } = new PushdownRequest(
        null, Array.Empty<PushdownSortKey>(), null, null);

    /// <summary>
    /// SortKeys is stored as given, not copied; a caller that mutates the list it passed in changes
    /// this request too.
    /// </summary>
    public PushdownRequest(
        PushdownPredicate? Predicate,
        IReadOnlyList<PushdownSortKey> SortKeys,
        int? Limit,
        int? Skip)
    {
        _predicate = Predicate;
        _sortKeys = SortKeys;
        _limit = Limit;
        _skip = Skip;
    }

    /// <summary>
    /// The predicate subtree, or <c>null</c> for no filter.
    /// </summary>
    [Key(0)]
    public PushdownPredicate? Predicate
    {
        get => _predicate;
        init => _predicate = value;
    }

    [Key(1)]
    public IReadOnlyList<PushdownSortKey> SortKeys
    {
        get => _sortKeys;
        init => _sortKeys = value;
    }

    [Key(2)]
    public int? Limit
    {
        get => _limit;
        init => _limit = value;
    }

    [Key(3)]
    public int? Skip
    {
        get => _skip;
        init => _skip = value;
    }

    /// <summary>
    /// Replaces the generated equality, which would compare SortKeys by reference and make two
    /// deserialized copies of one request unequal.
    /// </summary>
    public bool Equals(PushdownRequest? other)
    {
        return
            other is not null &&
            Equals(Predicate, other.Predicate) &&
            PushdownEquality.SequenceEqual(SortKeys, other.SortKeys) &&
            Limit == other.Limit &&
            Skip == other.Skip;
    }

    /// <summary>
    /// Must match Equals: the sort keys are hashed by content through HashSequence, not by list
    /// reference.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Predicate);
        hash.Add(PushdownEquality.HashSequence(SortKeys, typeof(PushdownSortKey)));
        hash.Add(Limit);
        hash.Add(Skip);
        return hash.ToHashCode();
    }

    /// <summary>
    /// True when the request carries nothing.
    /// </summary>
    [IgnoreMember]
    public bool IsEmpty =>
        Predicate is null &&
        SortKeys.Count == 0 &&
        Limit is null &&
        Skip is null;

    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append("PushdownRequest");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder)) {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder) {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Predicate = ");
        builder.Append((object?)Predicate);
        builder.Append(", SortKeys = ");
        // Writes the list's type name rather than its elements, since StringBuilder.Append(object)
        // calls the list's ToString.
        builder.Append((object?)SortKeys);
        builder.Append(", Limit = ");
        builder.Append((object?)Limit);
        builder.Append(", Skip = ");
        builder.Append((object?)Skip);
        builder.Append(", IsEmpty = ");
        builder.Append(IsEmpty);
        return true;
    }

    private PushdownRequest(PushdownRequest original) {
        _predicate = original._predicate;
        _sortKeys = original._sortKeys;
        _limit = original._limit;
        _skip = original._skip;
    }

    public void Deconstruct(
        out PushdownPredicate? Predicate,
        out IReadOnlyList<PushdownSortKey> SortKeys,
        out int? Limit,
        out int? Skip) {
        Predicate = this.Predicate;
        SortKeys = this.SortKeys;
        Limit = this.Limit;
        Skip = this.Skip;
    }
}

/// <summary>
/// The residual a provider hands back alongside a result: the parts of a
/// <see cref="PushdownRequest"/> it did NOT push down and the caller must
/// still apply.
///
/// <para>Shape-identical to <see cref="PushdownRequest"/> (same optional
/// predicate + sort keys + window), kept as a distinct type so call sites
/// read honestly: a residual is not a request.</para>
/// </summary>
[MessagePackObject]
public sealed record PushdownResidual
{
    private readonly PushdownPredicate? _predicate;
    private readonly IReadOnlyList<PushdownSortKey> _sortKeys;
    private readonly int? _limit;
    private readonly int? _skip;
    /// <summary>
    /// The canonical residual that owes the caller nothing.
    /// </summary>
    public static PushdownResidual Empty { get; } = new PushdownResidual(
        null, Array.Empty<PushdownSortKey>(), null, null);

    public PushdownResidual(
        PushdownPredicate? Predicate,
        IReadOnlyList<PushdownSortKey> SortKeys,
        int? Limit,
        int? Skip)
    {
        _predicate = Predicate;
        _sortKeys = SortKeys;
        _limit = Limit;
        _skip = Skip;
    }

    /// <summary>
    /// The residual owes the caller everything the request asked for,
    /// unchanged.
    /// </summary>
    public static PushdownResidual From(PushdownRequest request)
    {
        return new PushdownResidual(
            request.Predicate, request.SortKeys, request.Limit, request.Skip);
    }

    [Key(0)]
    public PushdownPredicate? Predicate
    {
        get => _predicate;
        init => _predicate = value;
    }

    [Key(1)]
    public IReadOnlyList<PushdownSortKey> SortKeys
    {
        get => _sortKeys;
        init => _sortKeys = value;
    }

    [Key(2)]
    public int? Limit
    {
        get => _limit;
        init => _limit = value;
    }

    [Key(3)]
    public int? Skip
    {
        get => _skip;
        init => _skip = value;
    }

    /// <summary>
    /// Same value semantics as PushdownRequest.Equals, so residuals built from equal requests
    /// compare equal.
    /// </summary>
    public bool Equals(PushdownResidual? other)
    {
        return
            other is not null &&
            Equals(Predicate, other.Predicate) &&
            PushdownEquality.SequenceEqual(SortKeys, other.SortKeys) &&
            Limit == other.Limit &&
            Skip == other.Skip;
    }

    /// <summary>
    /// Content-based hash, kept consistent with the value-based Equals above.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Predicate);
        hash.Add(PushdownEquality.HashSequence(SortKeys, typeof(PushdownSortKey)));
        hash.Add(Limit);
        hash.Add(Skip);
        return hash.ToHashCode();
    }

    /// <summary>
    /// True when the residual owes the caller nothing.
    /// </summary>
    [IgnoreMember]
    public bool IsEmpty =>
        Predicate is null &&
        SortKeys.Count == 0 &&
        Limit is null &&
        Skip is null;

    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append("PushdownResidual");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder)) {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder) {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Predicate = ");
        builder.Append((object?)Predicate);
        builder.Append(", SortKeys = ");
        builder.Append((object?)SortKeys);
        builder.Append(", Limit = ");
        builder.Append((object?)Limit);
        builder.Append(", Skip = ");
        builder.Append((object?)Skip);
        builder.Append(", IsEmpty = ");
        builder.Append(IsEmpty);
        return true;
    }

    private PushdownResidual(PushdownResidual original) {
        _predicate = original._predicate;
        _sortKeys = original._sortKeys;
        _limit = original._limit;
        _skip = original._skip;
    }

    public void Deconstruct(
        out PushdownPredicate? Predicate,
        out IReadOnlyList<PushdownSortKey> SortKeys,
        out int? Limit,
        out int? Skip) {
        Predicate = this.Predicate;
        SortKeys = this.SortKeys;
        Limit = this.Limit;
        Skip = this.Skip;
    }
}
