using Selravo.Core.Application.Abstractions.Queries;

namespace Selravo.Atlas.Application.V2.Domains.Query;

/// <summary>
/// Returns the property values (item-level data) of a runtime instance on a branch.
/// </summary>
/// <param name="Branch">Branch name (e.g., "main").</param>
/// <param name="Domain">Domain name.</param>
/// <param name="ElementId">Instance identifier (URI or element ID).</param>
public record GetInstanceValuesQuery(
    string Branch,
    string Domain,
    string ElementId) : IQuery<InstanceValuesResponse>;
