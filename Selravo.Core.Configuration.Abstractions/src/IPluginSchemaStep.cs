using System.Text.Json.Nodes;

using Selravo.Core.Configuration.Migration;

namespace Selravo.Core.Configuration.Abstractions;

/// <summary>
/// One step of a plug-in's stored-settings schema: takes the plug-in's payload from the previous
/// version to <see cref="Version"/>.
/// </summary>
public interface IPluginSchemaStep
{
    /// <summary>The schema version this step takes the payload to.</summary>
    SemVer Version { get; }

    /// <summary>Transforms the payload and returns it (the same or a new object).</summary>
    JsonObject Up(JsonObject payload);
}
