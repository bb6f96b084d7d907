/*
 * Asks for a domain's instances of TypeUri on a branch; Roots, Page and PageSize are optional, and
 * ExactType defaults to false.
 */
using Selravo.Core.Application.Abstractions.Queries;

namespace Selravo.Atlas.Application.V2.Domains.Query;

public record GetDomainInstancesQuery(string Branch, string Domain, string TypeUri, bool? Roots, int? Page, int? PageSize, bool ExactType = false) : IQuery<DomainInstancesResponse>
{
    public const int AllItems = int.MaxValue; // Page size that disables pagination
}
