using MessagePack;

namespace Selravo.Atlas.Shared.Pushdown;

/// <summary>
/// Negation of one child predicate.
/// </summary>
[MessagePackObject]
public sealed record NotPredicate(
    [property: Key(0)] PushdownPredicate Child) : PushdownPredicate;
