using MediatR;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Query;

/// <summary>
/// Resolve one instance → its relationship edges.
/// </summary>
public record GetInstanceRelationshipsQuery(
    string Branch,
    string Domain,
    string ElementId,
    string Direction) : IQuery<InstanceRelationshipsResponse>;
