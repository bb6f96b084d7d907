/*
 * Answers a request for a config type's starting values as a JSON string. The handler resolves the
 * type name in ServiceModuleRegistry, seeds a JSON object from the resolved config type with
 * ServiceDefaultsBuilder, and serializes it. An unknown type and a null seed each become a failure
 * Result rather than an exception.
 */
using Selravo.Core.Domain.Abstractions;
using Selravo.Starter.Domain.Errors;
using Selravo.Starter.Services;
using MediatR;

namespace Selravo.Starter.Application.Types;

public sealed record GetTypeDefaultsQuery(string Type) : IRequest<Result<string>>;

internal sealed class GetTypeDefaultsQueryHandler(ServiceModuleRegistry registry) : IRequestHandler<GetTypeDefaultsQuery, Result<string>>
{
    /// <summary>
    /// Nothing here awaits, so each outcome is returned as an already completed task.
    /// </summary>
    public Task<Result<string>> Handle(GetTypeDefaultsQuery request, CancellationToken cancellationToken)
    {
        if (!registry.TryResolve(request.Type, out ServiceModuleRegistry.ResolveResult? entry))
        {
            return Task.FromResult(Result.Failure<string>(ConfigErrors.UnknownType(request.Type)));
        }

        // The seeded defaults for the config type, so the wizard pre-fills the values a new profile starts from.
        System.Text.Json.Nodes.JsonObject? defaults = ServiceDefaultsBuilder.Seed(entry.ConfigType);
        // A null seed is reported as a validation failure rather than as an empty object.
        if (defaults is null)
        {
            return Task.FromResult(Result.Failure<string>(ConfigErrors.ConfigValuesValidationFailed("Type defaults could not be produced.")));
        }

        return Task.FromResult(Result.Success(defaults.ToJsonString()));
    }
}
