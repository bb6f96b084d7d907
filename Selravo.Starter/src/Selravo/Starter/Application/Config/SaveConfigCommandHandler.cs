/*
 * Validates submitted JSON and, only if every check passes, stores it as the "services.config"
 * entry through ConfigService. The checks run in order: blank text, then a parse error or
 * non-object root, then structure. Each check maps to its own ConfigErrors failure, and a false
 * save result becomes a save-failed failure.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MediatR;
using Selravo.Core.Domain.Abstractions;
using Selravo.Core.Configuration;
using Selravo.Starter.Domain.Errors;

namespace Selravo.Starter.Application.Config;

internal sealed class SaveConfigCommandHandler
(
    ConfigService configService
) : IRequestHandler<SaveConfigCommand, Result>
{
    public async Task<Result> Handle(SaveConfigCommand request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Json))
            return Result.Failure(ConfigErrors.ConfigEmpty());

        JsonObject root;
        try
        {
            // A top-level array, scalar or null literal is no object; all end as an invalid-JSON
            // failure.
            if (JsonNode.Parse(request.Json, documentOptions: ConfigurationJson.ReadOptions) is not JsonObject parsed)
                throw new JsonException("Top-level JSON value is not an object.");
            root = parsed;
        }
        catch (JsonException ex)
        {
            return Result.Failure(ConfigErrors.ConfigInvalidJson(ex.Message));
        }

        // The root needs a non-null "version" of any type, plus "stacks" and "services" objects;
        // {"version":1,"stacks":{},"services":[]} fails here.
        if (root["version"] is null || root["stacks"] is not JsonObject || root["services"] is not JsonObject)
            return Result.Failure(ConfigErrors.ConfigInvalidStructure());

        // The request's original text is saved, not the parsed node.
        var ok = await configService.SaveConfigAsJsonAsync("services.config", request.Json, cancellationToken);
        if (!ok)
            return Result.Failure(ConfigErrors.ConfigSaveFailed());

        return Result.Success();
    }
}
