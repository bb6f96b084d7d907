using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Selravo.Core.API.HostSettings;
using Selravo.Core.Domain.Abstractions;
using Selravo.Core.UI.Schema;
using Selravo.Explorer.Services;
using Selravo.Explorer.Shared;
using Selravo.Explorer.Source.Abstractions.Interfaces;
using Selravo.Explorer.Validators;

namespace Selravo.Explorer.Providers.Orchestrators;

using Source = Selravo.Explorer.Shared.Source;

/// <summary>
/// Routes source CRUD through the plugin module registered for each source type, hiding declared
/// secret fields in every returned projection and carrying stored secrets and auth modes into
/// edits.
/// </summary>
internal sealed class SourceOrchestrator
{
    private readonly SourceConfigService _config;
    private readonly IReadOnlyDictionary<string, ISourcePluginModule> _modulesByType;
    private readonly ILogger<SourceOrchestrator> _logger;

    /// <summary>
    /// The Error-envelope code for a stored-identity-provider key refused as moved.
    /// </summary>
    internal const string MovedIdentityProviderKey = "Error.SourceSecretMovedIdentityProvider";

    public SourceOrchestrator(SourceConfigService config, IEnumerable<ISourcePluginModule> modules, ILogger<SourceOrchestrator> logger)
    {
        _config = config;
        // Type lookup ignores case, so "Foo" and "foo" resolve to the same module; two modules
        // whose type names differ only by case make ToDictionary throw at construction.
        _modulesByType = modules.ToDictionary(m => m.TypeName, m => m, StringComparer.OrdinalIgnoreCase);
        _logger = logger;
    }

    /// <summary>
    /// A record whose type has no module, or whose stored config is missing or unreadable, still
    /// appears here, with null details.
    /// </summary>
    public IEnumerable<Source> GetAll() =>
        _config.GetSourceRecords()
            .Select(r => new Source(r.Id, r.Name, r.Type, ReadDetails(r.Type, r.Id)));

    public Task<Result<Source>> GetAsync(string id, CancellationToken ct)
    {
        var rec = _config.GetSourceRecords()
            .FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));

        return rec is not null
            ? Task.FromResult(Result.Success(new Source(rec.Id, rec.Name, rec.Type, ReadDetails(rec.Type, rec.Id))))
            : Task.FromResult(Result.Failure<Source>(Error.EntityNotFound(nameof(Source), id)));
    }

    public async Task<Result<Source>> AddAsync(string type, string name, JsonElement data, CancellationToken ct)
    {
        if (!_modulesByType.TryGetValue(type, out var module))
        {
            return Result.Failure<Source>(Error.EntityInvalidData("SourceType", type, $"Unknown source type '{type}'"));
        }

        // Auth-mode defaults are filled in before deserializing, so the typed details already see
        // the create-time modes.
        var details = DeserializeDetails(module, WithCreateModes(module, data));
        if (details is null)
        {
            return Result.Failure<Source>(Error.EntityInvalidData("Details", type, $"Details could not be parsed as '{module.DetailsType.Name}'."));
        }
        // The first non-empty stored source config decides which type info the new record is written with.
        JsonNode? schemaSample = _config.GetSourceRecords()
            .Select(r => _config.GetSourceConfigJson(r.Id))
            .FirstOrDefault(c => c is JsonObject { Count: > 0 });

        // The write shape follows existing records, so a store that already holds schema-shaped
        // configs keeps one casing; with no non-empty config stored, the sample is null and the
        // details type info is used.
        var result = await _config.AddRecordAsync(type, name, details, ct, WriteTypeInfo(module, schemaSample));
        return result.IsSuccess
            ? Result.Success(new Source(result.Value!, name, type, ToProjection(module, details)))
            : Result.Failure<Source>(result.Error);
    }

    public async Task<Result<Source>> UpdateAsync(string id, string name, JsonElement data, CancellationToken ct)
    {
        var rec = _config.GetSourceRecords()
            .FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));
        if (rec is null)
        {
            return Result.Failure<Source>(Error.EntityNotFound(nameof(Source), id));
        }

        if (!_modulesByType.TryGetValue(rec.Type, out var module))
        {
            return Result.Failure<Source>(Error.EntityInvalidData("SourceType", rec.Type, $"Unknown source type '{rec.Type}'"));
        }

        // Read before any merge: the moved-provider check, the secret and mode carry-over and the
        // write shape all compare against this stored content.
        var stored = _config.GetSourceConfigJson(id);

        // A secret written under another Google identity provider only decrypts there, so keeping it
        // under the new one would ship a credential that can never be read back — refused as its own
        // error rather than riding the shape-drift path below.
        MovedIdentityProviderRefusal? movedProvider = MovedIdentityProvider(module, data, stored);
        if (movedProvider is not null)
        {
            return Result.Failure<Source>(new Error(
                $"{MovedIdentityProviderKey}:{movedProvider.Field}",
                movedProvider.Message,
                ErrorType.Validation));
        }

        // This parse only gates the merge; the candidate is parsed again below after stored
        // secrets and modes are merged in, and only that second result is written and returned.
        var details = DeserializeDetails(module, data);
        var merged = details is null
            ? (JsonElement?)null
            : WithStoredModes(module, WithStoredSecrets(module, data, stored), stored);
        var merged2 = merged;
        var mergedJson = merged2 is null
            ? null
            : Selravo.Explorer.Validators.SourceDetailsDeserializer.TryDeserialize(
                System.Text.Json.Nodes.JsonNode.Parse(merged2!.Value.GetRawText())!, module);
        if (mergedJson is null)
        {
            return Result.Failure<Source>(Error.EntityInvalidData("Details", rec.Type, $"Details could not be parsed as '{module.DetailsType.Name}'."));
        }
        var merged3 = System.Text.Json.JsonSerializer.SerializeToNode(
            mergedJson, WriteTypeInfo(module, stored));
        if (merged3 is JsonObject mergedObject)
        {
            // A connection auth-mode switch reads a blanked field as untouched; re-carry the stored
            // value the merge surfaced.
            ConnectionAuthModeFields.KeepStored(
                mergedObject, stored as JsonObject,
                ConnectionAuthModeFields.PathsOf(module.DetailsType));
        }
        // Only reached with a null node, so an update never writes a null config.
        var effectiveData = merged3 ?? new JsonObject();

        var result = await _config.UpdateRecordAsync(id, name, effectiveData!, ct);
        // The response is built from the merged details, so carried secrets go through the same
        // redaction as a read.
        return result.IsSuccess
            ? Result.Success(new Source(id, name, rec.Type, ToProjection(module, mergedJson)))
            : Result.Failure<Source>(result.Error);
    }

    /// <summary>
    /// The concrete shape an engine persists a source config with. When <paramref name="sample"/>
    /// is an object whose first key starts with an upper-case letter, the content is schema-shaped
    /// and the projection type info is used; otherwise the details type info.
    /// </summary>
    internal static System.Text.Json.Serialization.Metadata.JsonTypeInfo? WriteTypeInfo(
        ISourcePluginModule module, JsonNode? sample)
    {
        // Only the first key is checked: {"Host": ...} is schema-shaped, {"host": ...} is not; an
        // empty object or a non-object sample falls to the details type info.
        var schemaShaped = sample is JsonObject member
            && member.FirstOrDefault().Key is { Length: > 0 } firstKey
            && char.IsUpper(firstKey[0]);
        return schemaShaped ? module.ProjectionTypeInfo : module.DetailsTypeInfo;
    }

    public Task<Result> DeleteAsync(string id, CancellationToken ct)
    {
        // Existence is checked here with case-insensitive ids so an unknown id returns the
        // not-found error rather than whatever the delete call does.
        if (!_config.GetSourceRecords().Any(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase)))
        {
            return Task.FromResult(Result.Failure(Error.EntityNotFound(nameof(Source), id)));
        }

        return _config.DeleteRecordAsync(id, ct);
    }

    private JsonElement? ReadDetails(string type, string id)
    {
        if (!_modulesByType.TryGetValue(type, out var module))
        {
            return null;
        }
        var json = _config.GetSourceConfigJson(id);
        if (json is null)
        {
            return null;
        }

        // Report connection auth-mode fields that cannot be read back before deserializing.
        ConnectionAuthModeFields.ReportUnreadable(
            json as JsonObject, ConnectionAuthModeFields.PathsOf(module.DetailsType),
            "sources.config", "sources:" + id + ":config", _logger);

        // A stored config that no longer fits the details type is logged and dropped from the
        // projection, so one bad record does not fail a whole listing.
        var details = SourceDetailsDeserializer.TryDeserialize(json, module, out var deserializeFailure);
        if (details is null)
        {
            using var ids = Selravo.Core.Logging.LogIdentity.PushOneOff(_config.BuildLogIdentity(id));
            _logger.LogWarning(
                deserializeFailure, "Corrupt persisted config for source {SourceId} (type {Type}); omitting details from projection", id, type);
            return null;
        }

        return ToProjection(module, details);
    }

    private static Selravo.Explorer.Shared.SourceDetails? DeserializeDetails(
        ISourcePluginModule module, JsonElement data)
        => SourceDetailsDeserializer.TryDeserialize(data, module);

    private static JsonElement ToProjection(ISourcePluginModule module, Selravo.Explorer.Shared.SourceDetails details)
    {
        // Serialize the typed details with the module's projection type info, then walk the
        // produced node and redact the declared secret fields.
        var node = System.Text.Json.JsonSerializer.SerializeToNode(details, module.ProjectionTypeInfo);
        // Redaction runs on the projection node, so typed details and the stored config keep their
        // real secret values.
        SecretFields.Redact(node, SecretKeysOf(module));
        // Connection auth-mode fields show whether a secret is stored.
        if (node is System.Text.Json.Nodes.JsonObject content)
        {
            ConnectionAuthModeFields.ShowStored(
                content,
                ConnectionAuthModeFields.PathsOf(module.DetailsType));
        }
        // A null node becomes the JSON literal null, so the caller gets a Null-kind element rather
        // than nothing.
        using var document = JsonDocument.Parse(node?.ToJsonString() ?? "null");
        // Clone detaches the element from the document, which is disposed when this method
        // returns.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Secret keys come from the generated schema of the details type and match ignoring case, so
    /// "Password" and "password" both count.
    /// </summary>
    internal static HashSet<string> SecretKeysOf(ISourcePluginModule module)
        => SecretFields.KeysOf(SchemaGenerator.Generate(module.DetailsType), StringComparer.OrdinalIgnoreCase);

    internal static JsonElement WithCreateModes(ISourcePluginModule module, JsonElement candidate)
    {
        // Non-object input passes through untouched and is left for the deserializer to refuse.
        if (candidate.ValueKind != JsonValueKind.Object)
        {
            return candidate;
        }

        // The element is read-only, so it is re-parsed as a mutable node, edited, then turned back
        // into a detached element.
        var object_ = JsonNode.Parse(candidate.GetRawText())!.AsObject();
        ConnectionAuthModeFields.DefaultForCreate(object_, ConnectionAuthModeFields.PathsOf(module.DetailsType));

        using var document = JsonDocument.Parse(object_.ToJsonString());
        return document.RootElement.Clone();
    }

    internal static JsonElement WithStoredModes(ISourcePluginModule module, JsonElement candidate, JsonNode? stored)
    {
        if (candidate.ValueKind != JsonValueKind.Object)
        {
            return candidate;
        }

        var object_ = JsonNode.Parse(candidate.GetRawText())!.AsObject();
        ConnectionAuthModeFields.CarryStored(
            object_, stored as JsonObject,
            ConnectionAuthModeFields.PathsOf(module.DetailsType));

        using var document = JsonDocument.Parse(object_.ToJsonString());
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Refuses an update that keeps stored credential content under a different Google identity
    /// provider — a secret only decrypts under the provider that wrote it, so that shape would
    /// ship a credential that reads back empty. Null when the candidate or the stored content is
    /// not an object, or when no refusal applies.
    /// </summary>
    internal static MovedIdentityProviderRefusal? MovedIdentityProvider(
        ISourcePluginModule module, JsonElement candidate, JsonNode? stored)
        => candidate.ValueKind == JsonValueKind.Object && stored is JsonObject storedObject
            ? SecretFields.RefuseForMovedIdentityProvider(
                JsonNode.Parse(candidate.GetRawText())!.AsObject(), storedObject,
                ConnectionAuthModeFields.PathsOf(module.DetailsType))
            : null;

    internal static JsonElement WithStoredSecrets(
        ISourcePluginModule module, JsonElement candidate, JsonNode? stored)
    {
        if (candidate.ValueKind != JsonValueKind.Object)
        {
            return candidate;
        }

        // Carry the stored values of the declared secret fields into the candidate.
        var object_ = JsonNode.Parse(candidate.GetRawText())!.AsObject();
        // A null or non-object stored config is passed on as null, so nothing is carried for a
        // record with no stored object.
        SecretFields.CarryStored(object_, stored as JsonObject, SecretKeysOf(module));

        using var document = JsonDocument.Parse(object_.ToJsonString());
        return document.RootElement.Clone();
    }
}
