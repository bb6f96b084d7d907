using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Swashbuckle.AspNetCore.Annotations;
using Selravo.Pulse.Domain.Gage;

namespace Selravo.Pulse.Shared.Gage;

// =====================================================================================
//  GAGE WIRE CONTRACTS
//
//  Provider DTOs never carry the API key, only whether one is stored. The *Request
//  records carry the API key on the incoming path.
// =====================================================================================

[SwaggerSchema(Description = "A logical model offered by a Gage provider, with its bound upstream key.")]
public sealed record LogicalModelDto(
    string Id,
    string DisplayName,
    string RealModelId,
    bool FallbackEnabled,
    bool Enabled,
    bool IsDefault = false);

/// <summary>
/// Carries HasApiKey instead of the key itself, so serializing this record can never echo a stored
/// secret.
/// </summary>
[SwaggerSchema(Description = "AI provider configuration. ApiKey is write-only; HasApiKey reports storage only.")]
public sealed record GageProviderDto(
    string Id,
    string DisplayName,
    GageWire Wire,
    string Endpoint,
    string UpstreamPath,
    bool Enabled,
    bool HasApiKey,
    IReadOnlyList<LogicalModelDto> Models,
    DateTime CreatedAt,
    DateTime UpdatedAt);

// The *Request records are deserialized from caller-supplied JSON and may arrive
// with null collections (absent field, explicit null, partial payload). The
// declared type is non-null but the runtime value isn't, so HasValidIds
// guards with `?? Array.Empty<LogicalModelRequest>()`.
// Suppress the spurious CS8602/CS8625 warnings at the declaration site rather
// than peppering each call site.
#pragma warning disable CS8602, CS8625
[SwaggerSchema(Description = "Incoming logical-model payload.")]
public sealed record LogicalModelRequest(
    string Id,
    string DisplayName,
    string RealModelId,
    bool FallbackEnabled,
    bool Enabled,
    bool IsDefault = false);

[SwaggerSchema(Description = "Incoming AI provider payload.")]
public sealed record GageProviderRequest(
    string Id,
    string DisplayName,
    GageWire Wire,
    string Endpoint,
    string UpstreamPath,
    string ApiKey,
    bool Enabled,
    IReadOnlyList<LogicalModelRequest> Models)
{
    public bool HasValidIds()
    {
        // Checks the provider id first so a bad provider id fails without touching Models.
        if (!GageModelHandle.IsValidId(Id)) return false;
        // A null Models list counts as valid, since an empty sequence satisfies All; any one
        // invalid model id rejects the whole request.
        return (Models ?? Array.Empty<LogicalModelRequest>())
               .All(m => GageModelHandle.IsValidId(m.Id));
    }

    // Keeps the API key out of ToString() output (and therefore out of logs).
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Record ToString() prints the type name and braces around this output; returning true
        // tells it members were written.
        builder.Append("Id = ").Append(Id);
        builder.Append(", DisplayName = ").Append(DisplayName);
        builder.Append(", Wire = ").Append(Wire);
        builder.Append(", Endpoint = ").Append(Endpoint);
        builder.Append(", UpstreamPath = ").Append(UpstreamPath);
        // Masks only whether a key is present: null or empty prints nothing, any other value
        // prints three asterisks, so key length never reaches logs.
        builder.Append(", ApiKey = ").Append(string.IsNullOrEmpty(ApiKey) ? "" : "***");
        builder.Append(", Enabled = ").Append(Enabled);
        // Appends the list object itself, so the output shows the collection's type name rather
        // than each model's fields.
        builder.Append(", Models = ").Append(Models);
        return true;
    }
}
#pragma warning restore CS8602, CS8625
