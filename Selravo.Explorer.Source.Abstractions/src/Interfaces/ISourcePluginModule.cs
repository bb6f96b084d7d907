using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Explorer.Shared;
using Selravo.Explorer.Source.Abstractions;

namespace Selravo.Explorer.Source.Abstractions.Interfaces;

/// <summary>The source plugin factory surface.</summary>
public interface ISourcePluginModule : IPluginModule
{
    /// <summary>The registration payload type discovered during registry scan.</summary>
    Type DetailsType { get; }

    /// <summary>
    /// Has no default, so every module has to supply its own binding type.
    /// </summary>
    Type BindingType { get; }

    /// <summary>Creates the runtime plugin instance for resolved host dependencies; must not connect.</summary>
    ISourcePlugin Create(ISourcePluginContext ctx);

    /// <summary>Metadata for the typed payload; implement in the concrete module.</summary>
    JsonTypeInfo DetailsTypeInfo => System.Text.Json.JsonSerializerOptions.Web.GetTypeInfo(DetailsType);

    /// <summary>The separately trimmed redacted projection.</summary>
    JsonTypeInfo ProjectionTypeInfo => ProjectionFallback.Options.GetTypeInfo(DetailsType);

    /// <summary>Connection-independent details validation; return empty for no errors.</summary>
    IReadOnlyList<string> ValidateDetails(SourceDetails details) => [];
}

/// <summary>
/// Serializer options that resolve the projection's metadata by reflection when a module supplies none.
/// </summary>
internal static class ProjectionFallback
{
    /// <summary>
    /// Shared static options; once they have served metadata they cannot be modified.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
    };
}
