/*
 * Declares a MediatR query asking for a domain's validation status on a given branch.
 */
using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Core.Application.Abstractions.Queries;


namespace Selravo.Atlas.Application.V2.Domains.Validation;




public record GetDomainValidationStatusQuery(string Domain, string Branch) : IQuery<ValidationStatusResponse>;
