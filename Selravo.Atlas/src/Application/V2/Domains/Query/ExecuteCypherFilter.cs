using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using VDS.RDF;
using VDS.RDF.Query;

namespace Selravo.Atlas.Application.V2.Domains.Query;

/// <summary>
/// Query that executes a Cypher-style filter/select against a branch, returning matching rows and the
/// per-class instance identities (GUID/number) of the matched nodes so the UI can hydrate file bindings
/// without a second round trip.
/// </summary>
public record ExecuteCypherFilterQuery(
    string Branch,
    string Domain,
    string Cypher,
    Dictionary<string, object> Parameters) : IQuery<CypherFilterResult>;

/// <summary>
/// Cypher filter result plus the instance identities of the classes it touched.
/// </summary>
public sealed record CypherFilterResult(
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyList<object>> Data,
    IReadOnlyList<string> ClassesTouched,
    IReadOnlyDictionary<string, IReadOnlyList<int>> InstanceIdsByClass,
    IReadOnlyDictionary<string, IReadOnlyList<string>> InstanceUrnsByClass);
