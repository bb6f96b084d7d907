/*
 * Defines the API's wire JSON settings in two places: a standalone Wire instance for code that
 * serializes directly, and the same settings applied to the host's JsonOptions for endpoint
 * results. Both omit null properties, use camelCase names, write compact output and write enums as
 * camelCase strings. The two are set up separately, so a change to one does not carry over to the
 * other.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.Options;

namespace Selravo.Atlas.Presentation.API.Extensions;

public static class AtlasJsonOptions
{
    public static readonly JsonSerializerOptions Wire = CreateWireOptions();

    /// <summary>
    /// Each call returns a fresh instance built on the Web defaults. Wire is the only shared copy.
    /// </summary>
    public static JsonSerializerOptions CreateWireOptions() => new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)
        }
    };

    public static IServiceCollection AddAtlasJsonOptions(this IServiceCollection services)
    {
        // Changes the host's existing options object rather than replacing it, so any other
        // settings on it are kept.
        services.Configure<JsonOptions>(options =>
        {
            options.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
            options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
            options.SerializerOptions.WriteIndented = false;
            options.SerializerOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
        });

        return services;
    }
}
