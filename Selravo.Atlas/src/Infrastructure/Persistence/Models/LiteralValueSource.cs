namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Represents a literal value as an argument source.
/// </summary>
/// <param name="Value">The literal value.</param>
public record LiteralValueSource(object Value) : ArgumentValueSource;
