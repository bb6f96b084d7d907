/*
 * Request for one instance's property history on a branch and domain, bounded by a start and end
 * tick pair.
 */
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Query;

public record GetInstanceHistoryQuery(
    string Branch,
    string Domain,
    string ElementId,
    long StartTicks,
    long EndTicks) : IQuery<InstanceHistoryResponse>;
