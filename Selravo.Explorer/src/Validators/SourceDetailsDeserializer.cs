using Microsoft.Extensions.Configuration;
using Serilog;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selravo.Core.API.HostSettings;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Explorer.Source.Abstractions.Interfaces;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Validators;

/// <summary>
/// Attempts to deserialize a JSON Details element into the strongly-typed
/// SourceDetails subtype declared by the module's DetailsType.
/// Returns null when the details are not present or cannot be bound.
/// </summary>
internal static class SourceDetailsDeserializer
{
    /// <summary>
    /// Refuses an object whose auth-mode fields cannot be read, before attempting any binding;
    /// non-object details go straight to binding.
    /// </summary>
    public static SourceDetails? TryDeserialize (JsonElement details, ISourcePluginModule module)
    {
        if (details.ValueKind == JsonValueKind.Undefined)
        {
            return null;
        }

        if (details.ValueKind == JsonValueKind.Object && details.GetRawText () is var raw &&
            JsonNode.Parse (raw) is JsonObject body)
        {
            // A non-null result is the reason the fields are unreadable; it is logged and the
            // details are treated as unbindable.
            string? stripped = ConnectionAuthModeFields.Unreadable (body, ConnectionAuthModeFields.PathsOf (module.DetailsType));

            if (stripped is not null)
            {
                Log.Warning ("Source details did not bind to {DetailsType}: {Reason}", module.DetailsType.Name, stripped);
                return null;
            }
        }

        return TryBind (details.GetRawText (), module, out _);
    }

    /// <summary>
    /// Binds a copy of the details with the auth-mode fields marked for binding,
    /// falling back to the original text when the node is not an object.
    /// </summary>
    public static SourceDetails? TryDeserialize (JsonNode details, ISourcePluginModule module) =>
        TryBind (Stored (details, module), module, out _);

    /// <summary>
    /// As above, also returning the exception that made the binding fail.
    /// </summary>
    public static SourceDetails? TryDeserialize (JsonNode details, ISourcePluginModule module, out Exception? failure) =>
        TryBind (Stored (details, module), module, out failure);

    /// <summary>
    /// Works on a deep clone so marking fields for binding never alters the caller's node.
    /// </summary>
    private static string Stored (JsonNode details, ISourcePluginModule module)
    {
        JsonObject? copy = details.DeepClone () as JsonObject;

        // Only an object can be marked; any other node is bound from its text as is.
        if (copy == null)
        {
            return details.ToJsonString ();
        }

        ConnectionAuthModeFields.MarkForBind (copy, ConnectionAuthModeFields.PathsOf (module.DetailsType));
        return copy.ToJsonString ();
    }

    /// <summary>
    /// Details are bound through configuration binding, the same path plugin settings use, instead
    /// of direct JSON deserialization.
    /// </summary>
    private static SourceDetails? TryBind (string json, ISourcePluginModule module, out Exception? failure)
    {
        try
        {
            IConfigurationRoot config = new ConfigurationBuilder ()
                .AddJsonStream (new MemoryStream (System.Text.Encoding.UTF8.GetBytes (json)))
                .Build ();

            failure = null;
            return (SourceDetails?) PluginSettings.BindSettings (config, module.DetailsType);
        }
        catch (Exception ex)
        {
            Log.Warning (ex, "Source details did not bind to {DetailsType}: {Reason}", module.DetailsType.Name, ex.Message);
            failure = ex;
            return null;
        }
    }
}
