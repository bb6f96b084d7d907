/*
 * Answers GetConfigQuery by reading the "services.config" entry as JSON through ConfigService. A
 * null read becomes a config-not-found failure; any other text is returned unchanged as success.
 */
using MediatR;
using Selravo.Core.Domain.Abstractions;
using Selravo.Starter.Domain.Errors;

namespace Selravo.Starter.Application.Config;

internal sealed class GetConfigQueryHandler
(
    ConfigService configService
) : IRequestHandler<GetConfigQuery, Result<string>>
{
    public async Task<Result<string>> Handle(GetConfigQuery request, CancellationToken cancellationToken)
    {
        var raw = await configService.GetConfigAsJsonAsync("services.config", cancellationToken);
        if (raw is null)
            return Result.Failure<string>(ConfigErrors.ConfigNotFound());

        return Result.Success(raw);
    }
}
