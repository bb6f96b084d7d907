/*
 * Returns a service instance's stored configuration as JSON text, written with the shared
 * configuration write options. If ConfigService has no node for the id, it returns an
 * instance-not-found failure instead. The work is synchronous, so both results come back as
 * completed tasks.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Selravo.Core.Configuration;
using Selravo.Core.Domain.Abstractions;
using Selravo.Starter.Domain.Errors;

namespace Selravo.Starter.Application.Services;

public sealed record GetServiceQuery(string Id) : IRequest<Result<string>>;

internal sealed class GetServiceQueryHandler : IRequestHandler<GetServiceQuery, Result<string>>
{
    private readonly ConfigService _configService;

    public GetServiceQueryHandler(ConfigService configService)
    {
        _configService = configService;
    }

    public Task<Result<string>> Handle(GetServiceQuery request, CancellationToken cancellationToken)
    {
        // A null node is the only not-found signal checked here.
        JsonNode? config = _configService.GetServiceConfigJson(request.Id);
        if (config is null)
            return Task.FromResult(Result.Failure<string>(ConfigErrors.InstanceNotFound(request.Id)));

        string defaults = config.ToJsonString(ConfigurationJson.WriteOptions);
        return Task.FromResult(Result.Success(defaults));
    }
}
