/*
 * Adds a named service instance to an existing stack and returns a failure Result at the first
 * problem found. The stack id must exactly match a stored stack record, the type must resolve in
 * the module registry, and the trimmed name must not be blank. The caller's values are cloned,
 * merged with the type's defaults, then deserialised into the resolved config type so the module
 * can validate them. ConfigService stores the seeded JSON, not the typed object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Selravo.Core.Domain.Abstractions;
using Selravo.Starter.Domain.Errors;
using Selravo.Starter.Services;

namespace Selravo.Starter.Application.Services;

public sealed record AddServiceCommand(
    string StackId,
    string Type,
    ServiceRequestEnvelope Envelope) : IRequest<Result<string>>;

internal sealed class AddServiceCommandHandler : IRequestHandler<AddServiceCommand, Result<string>>
{
    /// <summary>
    /// Case-insensitive property names, plus enums given as strings or integers, let loosely
    /// written request JSON still bind for validation.
    /// </summary>
    private static readonly JsonSerializerOptions ValidationOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(allowIntegerValues: true) }
    };

    private readonly ConfigService _configService;
    private readonly ServiceModuleRegistry _registry;

    public AddServiceCommandHandler(ConfigService configService, ServiceModuleRegistry registry)
    {
        _configService = configService;
        _registry = registry;
    }

    public async Task<Result<string>> Handle(AddServiceCommand request, CancellationToken cancellationToken)
    {
        var stackExists = _configService.GetStackRecords()
            .Any(s => string.Equals(s.Id, request.StackId, StringComparison.Ordinal));
        if (!stackExists)
            return Result.Failure<string>(ConfigErrors.StackNotFoundById(request.StackId));

        if (!_registry.TryResolve(request.Type, out var resolved))
            return Result.Failure<string>(ConfigErrors.UnknownType(request.Type));

        var instanceName = request.Envelope.Rename?.Trim();
        if (string.IsNullOrWhiteSpace(instanceName))
            return Result.Failure<string>(ConfigErrors.MissingName());

        JsonObject? seededValues;
        try
        {
            JsonObject? valuesObj = null;
            if (request.Envelope.Values is not null)
            {
                // Cloning keeps the request's own node tree unchanged during seeding; any node
                // that is not an object, such as an array, is rejected.
                if (request.Envelope.Values is JsonObject jo)
                    valuesObj = jo.DeepClone().AsObject();
                else
                    return Result.Failure<string>(ConfigErrors.ConfigValuesValidationFailed(
                        "Envelope 'values' must be a JSON object."));
            }

            seededValues = ServiceDefaultsBuilder.Seed(resolved.ConfigType, valuesObj);
        }
        catch (JsonException ex)
        {
            return Result.Failure<string>(ConfigErrors.ConfigValuesValidationFailed(ex.Message));
        }

        if (seededValues is null)
            return Result.Failure<string>(ConfigErrors.ConfigValuesValidationFailed(
                "Values did not deserialise to a valid configuration."));

        // If deserialisation gives null or a type that is not IServiceConfig, module validation is
        // skipped and the values are still saved.
        var config = seededValues.Deserialize(resolved.ConfigType, ValidationOptions) as IServiceConfig;
        if (config is not null)
        {
            var errors = resolved.Validate(config);
            // All messages are joined into one failure with "; ", so errors "a" and "b" become "a;
            // b".
            if (errors.Count > 0)
                return Result.Failure<string>(ConfigErrors.ConfigValuesValidationFailed(string.Join("; ", errors)));
        }

        return await _configService.AddServiceAsync(resolved.TypeName, instanceName, request.StackId, seededValues, cancellationToken);
    }
}
