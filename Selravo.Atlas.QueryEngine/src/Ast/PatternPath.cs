namespace Selravo.Atlas.QueryEngine.Ast;

/// <summary>
/// Represents one path within a MATCH pattern.
/// </summary>
/// <param name="Elements">Alternating node/relationship pattern elements.</param>
/// <param name="Variable">
/// Optional variable name bound to the whole path (e.g. <c>p</c> in
/// <c>MATCH p = (a)-[*]-&gt;(b)</c>).
/// </param>
public sealed record PatternPath(
    IReadOnlyList<PatternElement> Elements,
    string? Variable = null,
    PathAlgorithm Algorithm = PathAlgorithm.None
    ) : CypherNode;
