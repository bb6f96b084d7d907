namespace Selravo.Atlas.Application.V2.Domains.Nodes;

using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Core.Domain.Abstractions;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// Adds a node to a single domain and returns the node definition created.
/// </summary>
/// <param name="Domain">The target domain name.</param>
/// <param name="Branch">The domain branch to write on.</param>
/// <param name="Author">The commit author.</param>
/// <param name="Node">The node to add.</param>

public record AddDomainNodeCommand(string Domain,string Branch,CommitIdentity Author,AddNodeRequest Node) : ICommand<NodeDefinition>;
