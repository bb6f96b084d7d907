using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Selravo.Core.Auth;
using Selravo.Core.Configuration;
using Selravo.Core.UI.Enums;
using Selravo.Core.UI.Schema;

namespace Selravo.Core.API.HostSettings;

/// <summary>
/// Settings editor endpoints for the host settings file.
/// </summary>
public static class HostSettingsEndpoints
{
    /// <summary>
    /// Maps property schema + settings read/write under the configured
    /// <see cref="HostSettingsEndpointOptions.RoutePrefix"/>. Paths resolve from the
    /// <paramref name="resolveSettingsFilePath"/> delegate so the route groups do not inject
    /// server-specific services.
    /// </summary>
    public static IEndpointRouteBuilder MapHostSettingsEndpoints<THostSettings>(
        this IEndpointRouteBuilder builder,
        Func<string> resolveSettingsFilePath,
        HostSettingsEndpointOptions? options = null)
    {
        // A null options argument takes every default, so authorization and swagger settings come
        // from the options type's own defaults.
        options ??= new HostSettingsEndpointOptions();
        // Trimming the trailing slash keeps "/schema" from doubling it, e.g. "/api/host/" becomes
        // "/api/host/schema".
        string prefix = options.RoutePrefix.TrimEnd('/');

        // The schema and its JSON are built once at mapping time; every request serves the same
        // string, so a change to THostSettings needs a restart.
        PropertySchema schema = SchemaGenerator.Generate<THostSettings>();
        string schemaJson = SchemaJsonSerializer.Serialize(schema);

        // Every value under a secret field is redacted on read, together with the well-known secret keys.
        var secretFieldIds = SecretFields.SecretFieldIds(schema);
        // Ordinal comparison: a stored key that differs only in lettercase from a secret id is not
        // redacted.
        var redactIds = new HashSet<string>(
            secretFieldIds.Concat(WellKnownSecretKeys),
            StringComparer.Ordinal);

        var schemaRoute = builder.MapGet(prefix + "/schema", () => Results.Text(schemaJson, "application/json"))
            .WithName(options.EndpointNamePrefix + "GetHostSettingsSchema")
            .Produces<JsonElement>()
            .WithSummary("Property schema for the host settings editor")
            .WithTags("Host");

        var readRoute = builder.MapGet(prefix, () =>
        {
            string filePath = resolveSettingsFilePath();
            // A missing file reads as an empty object so the form opens blank instead of failing.
            if (!File.Exists(filePath))
            {
                return Results.Text("{}", "application/json");
            }

            JsonObject? settingsObj;
            try
            {
                string raw = File.ReadAllText(filePath);
                // A valid document whose root is not an object (an array or a scalar) yields null
                // here and is then shown as empty.
                settingsObj = JsonNode.Parse(raw, documentOptions: ConfigurationJson.ReadOptions) as JsonObject;
            }
            catch (JsonException)
            {
                return Results.Problem("settings.config is not valid JSON and cannot be edited here.",
                    statusCode: 500);
            }

            if (settingsObj is null)
            {
                settingsObj = [];
            }

            // Redaction runs on the freshly parsed object only; the file on disk keeps its
            // secrets.
            SecretFields.Redact(settingsObj, redactIds);
            return Results.Text(settingsObj.ToJsonString(), "application/json");
        })
            .WithName(options.EndpointNamePrefix + "GetHostSettings")
            .Produces<JsonElement>()
            .WithSummary("Current settings.config values (secrets redacted)")
            .WithTags("Host");

        var saveRoute = builder.MapPut(prefix, async (HttpContext httpContext, CancellationToken ct) =>
            {
                // A write gate returning a result short-circuits the save; returning null lets it
                // proceed.
                if (options.WriteGate is not null)
                {
                    var denied = options.WriteGate(httpContext);
                    if (denied is not null)
                    {
                        return denied;
                    }
                }

                var httpRequest = httpContext.Request;
                using var reader = new StreamReader(httpRequest.Body);
                string body = await reader.ReadToEndAsync(ct);

                JsonObject? incoming;
                try
                {
                    incoming = JsonNode.Parse(body, documentOptions: ConfigurationJson.ReadOptions) as JsonObject;
                }
                catch (JsonException ex)
                {
                    return Results.BadRequest(new { error = "Request body is not valid JSON: " + ex.Message });
                }

                // Valid JSON that is not an object, such as an array or a literal null, is
                // rejected before anything is read or written.
                if (incoming is null)
                {
                    return Results.BadRequest(new { error = "Request body must be a JSON object." });
                }

                string filePath = resolveSettingsFilePath();
                JsonObject existingMerged;
                try
                {
                    // An unreadable or non-object file is treated as empty, so a save over a
                    // corrupt file replaces it with only the submitted fields.
                    existingMerged = File.Exists(filePath)
                            ? (JsonNode.Parse(File.ReadAllText(filePath), documentOptions: ConfigurationJson.ReadOptions)
                                    as JsonObject ?? [])
                            : [];
                }
                catch (JsonException)
                {
                    existingMerged = [];
                }

                // Merging into the object read from disk, not the payload, is what keeps fields
                // and secrets the form did not send.
                MergeSchema(existingMerged, incoming, schema.Fields, secretFieldIds);
                try
                {
                    // The null-forgiving operator assumes the resolved path has a directory part;
                    // a bare root path would throw here and surface as a 500.
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);

                    // This write can collide with another writer or a concurrent read. ConfigFileWriter retries
                    // and reports each contention here; a contention does NOT prove this process cannot write
                    // the file.
                    var contentionLogger = httpContext.RequestServices
                            .GetRequiredService<ILoggerFactory>()
                            .CreateLogger("Selravo.Core.API.HostSettings");
                    ConfigFileWriter.WriteAtomic(
                            filePath,
                            existingMerged.ToJsonString(ConfigurationJson.WriteOptions),
                            onContention: ex => contentionLogger.LogWarning(ex,
                                    "settings.config write contended; retrying."));
                }
                catch (UnauthorizedAccessException)
                {
                    // Persistent and actionable: report it as a 403 with guidance rather than a raw 500. This
                    // happens when an elevated or service run first created the file.
                    return Results.Problem(
                            $"settings.config is not writable by the {options.ProductNoun} process. Grant the account "
                            + $"running the {options.ProductNoun} Modify permission on \"{filePath}\" (it was likely created by "
                            + $"an elevated or service run), then try again. No changes were saved.",
                            statusCode: StatusCodes.Status403Forbidden,
                            title: "settings.config is not writable");
                }
                catch (Exception ex)
                {
                    // Any other failure reports a 500 and leaves the file as ConfigFileWriter left
                    // it; no success is returned.
                    return Results.Problem("Could not write settings.config: " + ex.Message, statusCode: 500);
                }

                return Results.Ok(new { ok = true });
            })
            .WithName(options.EndpointNamePrefix + "SaveHostSettings")
            .Produces<JsonElement>()
            .WithSummary("Merge edited values into settings.config (restart required to apply)")
            .WithTags("Host");

        // A custom read-authorization hook replaces RequireAuthorization for the two read routes,
        // never for the save route.
        if (options.ConfigureReadAuthorization is not null)
        {
            options.ConfigureReadAuthorization(schemaRoute);
            options.ConfigureReadAuthorization(readRoute);
        }
        else if (options.RequireAuthorization)
        {
            AuthorizationEndpointConventionBuilderExtensions.RequireAuthorization(schemaRoute);
            AuthorizationEndpointConventionBuilderExtensions.RequireAuthorization(readRoute);
        }

        // When a write gate is set, the save route gets no authorization policy here, so the gate
        // alone decides access.
        if (options.WriteGate is null && options.RequireAuthorization)
        {
            AuthorizationEndpointConventionBuilderExtensions.RequireAuthorization(saveRoute);
        }

        if (options.ExcludeFromSwagger)
        {
            OpenApiRouteHandlerBuilderExtensions.ExcludeFromDescription(schemaRoute);
            OpenApiRouteHandlerBuilderExtensions.ExcludeFromDescription(readRoute);
            OpenApiRouteHandlerBuilderExtensions.ExcludeFromDescription(saveRoute);
        }

        return builder;
    }

    /// <summary>
    /// Keys that are always redacted on read, in addition to the fields the schema declares secret.
    /// </summary>
    public static IReadOnlyCollection<string> WellKnownSecretKeys { get; } = ["Password", "ClientSecret"];

    /// <summary>
    /// Merges the settings form's payload into the existing file object, driven by the schema:
    /// <list type="bullet">
    ///   <item>Password fields take their value with <see cref="SecretUpdate"/> semantics: an explicit
    ///   <c>null</c> removes the stored secret, a blank or non-scalar value keeps it, anything else
    ///   replaces it.</item>
    ///   <item><see cref="PropertyFieldType.Object"/> groups persist inline: recurse into that
    ///   subobject, creating it if the file lacks it, so e.g. <c>OpenIdConnect.Authority</c> maps to
    ///   <c>"OpenIdConnect": { "Authority": ... }</c>.</item>
    ///   <item><see cref="PropertyFieldType.Array"/> lists: each incoming entry is merged member-wise
    ///   against the existing entry under the same key.</item>
    /// </list>
    /// Everything else is a plain overwrite. Fields absent from the payload and unknown stored keys are
    /// preserved untouched.
    /// </summary>
    private static void MergeSchema(
        JsonObject existing,
        JsonObject incoming,
        IReadOnlyList<PropertyMetadata>? fields,
        HashSet<string> secretIds)
    {
        if (fields is null)
        {
            return;
        }

        foreach (var property in fields)
        {
            string key = property.Id;
            // Absent keys are skipped, which is how untouched fields and unsent secrets survive a
            // save.
            if (!incoming.TryGetPropertyValue(key, out JsonNode? submitted))
            {
                continue;
            }

            switch (property.Type)
            {
                case PropertyFieldType.Password:
                    // Passing true marks the key as present; an absent key never reaches this
                    // line.
                    SecretUpdate.From(true, submitted).ApplyTo(existing, key);
                    break;

                // A non-object value for an Object field falls through to the default overwrite.
                case PropertyFieldType.Object when submitted is JsonObject section:
                    if (existing[key] is JsonObject sectionExisting)
                    {
                        MergeSchema(sectionExisting, section, property.Fields, secretIds);
                    }
                    else
                    {
                        // The section is filled before it is attached, so a payload with nothing
                        // mergeable still leaves an empty object.
                        var created = new JsonObject();
                        MergeSchema(created, section, property.Fields, secretIds);
                        existing[key] = created;
                    }

                    break;

                case PropertyFieldType.Array when submitted is JsonObject arrayObj:
                    // Each entry starts from a copy of the stored entry under the same key.
                    var existingArray = existing[key] as JsonObject;
                    var itemFields = property.ItemSchema?.Fields;
                    // Stored entries whose key is missing from the payload are dropped, so the
                    // submitted keys define the list.
                    var mergedArray = new JsonObject();
                    foreach (var kvp in arrayObj)
                    {
                        var element = kvp.Value as JsonObject;

                        // The clone keeps the stored entry intact while its copy is merged and
                        // reattached under the new object.
                        var existingElement = (existingArray?[kvp.Key] as JsonObject)?.DeepClone().AsObject()
                                ?? [];

                        // A non-object entry keeps its stored copy unchanged, or an empty object
                        // when none was stored.
                        if (element is not null)
                        {
                            MergeSchema(existingElement, element, itemFields, secretIds);
                        }

                        mergedArray[kvp.Key] = existingElement;
                    }

                    existing[key] = mergedArray;
                    break;

                default:
                    // An explicit null stores a JSON null; the clone stops the payload node from
                    // being attached to two parents.
                    existing[key] = submitted?.DeepClone();
                    break;
            }
        }
    }
}
