using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Application.V2.Domains.EnumTypes;

/// <param name="Name">
/// Bare enum type name or URN.
/// </param>
public record GetDomainEnumTypeQuery(
    string Domain,
    string Branch,
    string Name) : IQuery<EnumerationType>;
