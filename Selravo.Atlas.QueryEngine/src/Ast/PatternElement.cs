namespace Selravo.Atlas.QueryEngine.Ast;

/// <summary>
/// Represents an element within a <see cref="PatternPath"/>.
/// </summary>
public abstract record PatternElement : CypherNode;

/// <summary>
/// Variable is null for an anonymous node; an empty Labels list matches any label.
/// </summary>
public sealed record NodePattern(
    string? Variable,
    IReadOnlyList<string> Labels) : PatternElement;

/// <summary>
/// MinHops and MaxHops stay null when the relationship has no variable-length range.
/// </summary>
public sealed record RelationshipPattern(
    string? Variable,
    IReadOnlyList<string> Types,
    RelationshipDirection Direction,
    int? MinHops = null,
    int? MaxHops = null) : PatternElement;
