/*
 * Asks for all enumeration types of a domain on the given branch.
 */
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Application.V2.Domains.EnumTypes;

public record GetDomainEnumTypesQuery(
    string Domain,
    string Branch) : IQuery<IEnumerable<EnumerationType>>;
