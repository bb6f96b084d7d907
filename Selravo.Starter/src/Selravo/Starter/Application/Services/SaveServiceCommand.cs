/*
 * Handles a save of one existing service instance. It finds the record by exact id and resolves
 * its module by type. It then seeds the submitted values with the type's defaults, deserialises
 * them into the module's config class and runs the module's validation. Finally it writes the
 * seeded values and the name through the config service. Each check returns a ConfigErrors failure
 * early, so nothing is written unless the record exists, the type is registered and the values are
 * a valid JSON object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using MediatR;
using Selravo.Core.Domain.Abstractions;
using Selravo.Starter.Domain.Errors;
using Selravo.Starter.Services;

namespace Selravo.Starter.Application.Services;

public sealed record SaveServiceCommand(string Id, ServiceRequestEnvelope Envelope) : IRequest<Result>;

/// <summary>
/// Replaces a service's values (defaulted and validated as on add) and, when <c>rename</c> is given,
/// its display name.
/// </summary>
internal sealed class SaveServiceCommandHandler(ConfigService configService, ServiceModuleRegistry registry)
    : IRequestHandler<SaveServiceCommand, Result>
{
    /// <summary>
    /// Binds property names case-insensitively and accepts enums as names or integers; used only
    /// for the validation deserialisation below.
    /// </summary>
    private static readonly JsonSerializerOptions ValidationOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(allowIntegerValues: true) }
    };

    public async Task<Result> Handle(SaveServiceCommand request, CancellationToken cancellationToken)
    {
        var record = configService.GetServiceRecords()
            .FirstOrDefault(r => string.Equals(r.Id, request.Id, StringComparison.Ordinal));
        if (record is null)
            return Result.Failure(ConfigErrors.InstanceNotFound(request.Id));

        if (!registry.TryResolve(record.Type, out var resolved))
            return Result.Failure(ConfigErrors.UnknownType(record.Type));

        if (request.Envelope?.Values is null)
            return Result.Failure(ConfigErrors.MissingValues());
        if (request.Envelope.Values is not JsonObject values)
            return Result.Failure(ConfigErrors.ConfigValuesValidationFailed("Envelope 'values' must be a JSON object."));

        JsonObject? seededValues;
        try
        {
            // Seeds a deep clone, so the request's own node is not handed to Seed; the seeded
            // object, not the raw values, is what gets stored.
            seededValues = ServiceDefaultsBuilder.Seed(resolved.ConfigType, values.DeepClone().AsObject());
            if (seededValues is null)
                return Result.Failure(ConfigErrors.ConfigValuesValidationFailed("Values did not deserialise to a valid configuration."));

            // Module validation runs only when the payload deserialises to an IServiceConfig; its
            // errors are joined with "; " into one message.
            if (seededValues.Deserialize(resolved.ConfigType, ValidationOptions) is IServiceConfig config)
            {
                var errors = resolved.Validate(config);
                if (errors.Count > 0)
                    return Result.Failure(ConfigErrors.ConfigValuesValidationFailed(string.Join("; ", errors)));
            }
        }
        catch (JsonException ex)
        {
            return Result.Failure(ConfigErrors.ConfigValuesValidationFailed(ex.Message));
        }

        // A null, empty or whitespace rename keeps the stored name.
        var name = request.Envelope.Rename?.Trim();
        if (string.IsNullOrWhiteSpace(name))
            name = record.Name;

        return await configService.UpdateServiceAsync(request.Id, name, seededValues, cancellationToken);
    }
}
