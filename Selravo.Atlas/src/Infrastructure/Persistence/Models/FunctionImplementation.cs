namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Describes the implementation source of a function. Every library function has one, read from
/// the <c>atlas-fn:functionImpl</c> object property on the function node.
/// </summary>
/// <param name="Body">Implementation text: Python or JavaScript source for a scripted
/// implementation, or SPARQL <c>CONSTRUCT</c> text for a SPARQL implementation — selected by
/// <c>atlas-fn:code</c> on the implementation node, not by this record's shape.</param>
public record FunctionImplementation(
    string Body);
