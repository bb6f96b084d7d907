using MediatR;

using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Instances;

/// <summary>
/// Lists the instance-map definitions in a branch of a domain, optionally limited to one file.
/// </summary>
public record GetDomainInstanceMapsQuery(string Domain, string Branch, string? FileName) : IQuery<IEnumerable<InstanceMapDefinition>>;
