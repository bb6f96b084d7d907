/*
 * Declares a query carrying a domain and a branch, whose result is a sequence of node definitions.
 */
using System.Collections.Generic;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Queries;

namespace Selravo.Atlas.Application.V2.Domains.Nodes;

public record GetDomainNodesQuery(
    string Domain,
    string Branch
) : IQuery<IEnumerable<NodeDefinition>>;
