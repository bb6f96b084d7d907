using System.Text.Json;
using System.Text.Json.Nodes;

using Selravo.Core.Configuration.Abstractions;

namespace Selravo.Core.Configuration.Migration;

/// <summary>
/// Where a configuration file keeps plug-in records whose payload schema is versioned per plug-in
/// type: the file, the record containers, and the property naming each record's type. The versions
/// live in the document's <c>schemas</c> header, one entry per type.
/// </summary>
/// <param name="ConfigFile">The file (basename) the records live in.</param>
/// <param name="RecordsProperties">The top-level containers holding records (arrays or name-keyed objects).</param>
/// <param name="TypeProperty">The property of a record naming its plug-in type.</param>
public sealed record SchemaAxis(string ConfigFile, IReadOnlyList<string> RecordsProperties, string TypeProperty)
{
    /// <summary>The schema version of a type no loaded plug-in declares a history for.</summary>
    public static readonly SemVer AbsentPluginBaseline = new(1, 0, 0);

    /// <summary>The plug-in types the document's records carry, each once, in document order.</summary>
    public IReadOnlyList<string> TypesPresent(JsonObject root)
    {
        ArgumentNullException.ThrowIfNull(root);

        var types = new List<string>();
        foreach (var records in RecordsProperties)
            foreach (var record in ConfigRecords.In(root, records))
                if (record[TypeProperty] is JsonValue value && value.GetValueKind() is JsonValueKind.String
                    && value.GetValue<string>() is { Length: > 0 } type && !types.Contains(type, StringComparer.Ordinal))
                    types.Add(type);

        return types;
    }

    /// <summary>
    /// The current schema version of each type: the version the loaded plug-in declares for this file,
    /// else <see cref="AbsentPluginBaseline"/>.
    /// </summary>
    public Func<string, SemVer> CurrentVersionResolver(IEnumerable<IPluginSchemaMigrations> chains)
    {
        ArgumentNullException.ThrowIfNull(chains);

        var current = new Dictionary<string, SemVer>(StringComparer.Ordinal);
        foreach (var chain in chains)
            if (string.Equals(chain.TargetConfigFile, ConfigFile, StringComparison.OrdinalIgnoreCase))
                current.TryAdd(chain.PluginType, chain.CurrentVersion);

        return type => current.TryGetValue(type, out var version) ? version : AbsentPluginBaseline;
    }

    /// <summary>
    /// Brings the <c>schemas</c> header in line with the records about to be written. A type the
    /// document did not carry before (<paramref name="typesBefore"/>) is stamped with its current
    /// version; a type it carried keeps its entry, raised to the current version where that is higher
    /// (never lowered); entries for types no record carries any more are dropped.
    /// </summary>
    public void Restamp(JsonObject root, IReadOnlyCollection<string> typesBefore, Func<string, SemVer> currentVersionForType)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(typesBefore);
        ArgumentNullException.ThrowIfNull(currentVersionForType);

        var present = TypesPresent(root);
        foreach (var type in present)
        {
            var current = currentVersionForType(type);
            var stored = JsonCase.Get(root, VersionHeader.SchemasKey) is JsonObject schemas && JsonCase.Get(schemas, type) is { } entry
                ? SemVer.FromJson(entry)
                : (SemVer?)null;

            if (stored is null || !typesBefore.Contains(type) || stored < current)
                VersionHeader.WriteSchemaVersion(root, type, current);
        }

        if (JsonCase.Get(root, VersionHeader.SchemasKey) is JsonObject header)
            foreach (var name in header.Select(entry => entry.Key).ToList())
                if (!present.Contains(name, StringComparer.OrdinalIgnoreCase))
                    header.Remove(name);
    }
}
