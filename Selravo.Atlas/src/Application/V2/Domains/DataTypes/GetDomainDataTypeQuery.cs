/*
 * Request for a single data type, looked up by Name in a domain on an optional branch.
 */
using MediatR;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Queries;
namespace Selravo.Atlas.Application.V2.Domains.DataTypes;

public record GetDomainDataTypeQuery(
    string Domain,
    string? Branch,
    string Name)
    : IQuery<CompoundPropertyType>;
