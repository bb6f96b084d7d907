using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;
using Selravo.Core.UI.Contracts;

namespace Selravo.Core.API.OpenApi;

/// <summary>
/// Endpoint-side declaration of client-generator hints as <see cref="TsClientHints"/>
/// endpoint metadata. Mirrors
/// <see cref="ResponseDescriptionExtensions.WithResponseDescription{TBuilder}"/>; with no
/// hints given, the shared <see cref="TsClientHints.Empty"/> instance is attached.
/// </summary>
public static class TsClientHintsExtensions
{
    public static TBuilder WithTsClient<TBuilder>(
        this TBuilder builder,
        Dictionary<string, string>? encode = null)
        where TBuilder : IEndpointConventionBuilder
    {
        // A null or empty map both attach the shared Empty instance, so an endpoint marked with
        // WithTsClient always carries TsClientHints metadata.
        var hints = encode is { Count: > 0 }
            ? new TsClientHints(encode)
            : TsClientHints.Empty;
        builder.WithMetadata(hints);
        return builder;
    }
}
