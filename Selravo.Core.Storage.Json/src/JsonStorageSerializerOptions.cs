/*
 * Builds the JSON settings for stored files: null properties are left out, names are camel-cased
 * and output is indented.
 */
using System.Text.Json;
using System.Text.Json.Serialization;


namespace Selravo.Core.Storage.Json;


internal static class JsonStorageSerializerOptions
{
    /// <summary>
    /// Returns a new instance on each call.
    /// </summary>
    public static JsonSerializerOptions GetSerializerOptions()
    {
        return new JsonSerializerOptions()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true
        };
    }
}
