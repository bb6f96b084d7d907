using System.Text.Json;
using System.Text.Json.Nodes;

using Selravo.Core.Configuration.Abstractions;

namespace Selravo.Core.Configuration.Migration;

/// <summary>
/// Carries each plug-in record's payload up its plug-in's schema steps. For every type a loaded
/// plug-in declares for this file, the steps newer than the version stored in the <c>schemas</c>
/// header run, oldest first, over every record of that type, and the header is raised to the
/// plug-in's current version. A type whose stored version is current or newer, or that no loaded
/// plug-in declares, is left as it is.
/// </summary>
public sealed class PluginSchemaPass : IMigrationPass
{
    private readonly string _recordsProperty;
    private readonly string _typeProperty;
    private readonly string? _payloadProperty;
    private readonly Dictionary<string, IPluginSchemaMigrations> _byType = new(StringComparer.Ordinal);

    /// <param name="configFile">The file this pass runs on; only chains targeting it take part.</param>
    /// <param name="recordsProperty">The container holding the records.</param>
    /// <param name="plugins">The loaded plug-ins' schema chains.</param>
    /// <param name="typeProperty">The record property naming its plug-in type.</param>
    /// <param name="payloadProperty">The record property holding the plug-in's payload; null when the record itself is the payload.</param>
    public PluginSchemaPass(
        string configFile,
        string recordsProperty,
        IReadOnlyList<IPluginSchemaMigrations> plugins,
        string typeProperty,
        string? payloadProperty)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(configFile);
        ArgumentNullException.ThrowIfNull(plugins);
        _recordsProperty = recordsProperty;
        _typeProperty = typeProperty;
        _payloadProperty = payloadProperty;

        foreach (var chain in plugins)
            if (string.Equals(chain.TargetConfigFile, configFile, StringComparison.OrdinalIgnoreCase))
                _byType.TryAdd(chain.PluginType, chain);
    }

    public JsonObject Apply(JsonObject root, IMigrationContext ctx)
    {
        if (_byType.Count == 0)
            return root;

        var byType = new Dictionary<string, List<JsonObject>>(StringComparer.Ordinal);
        foreach (var record in ConfigRecords.In(root, _recordsProperty))
            if (record[_typeProperty] is JsonValue value && value.GetValueKind() is JsonValueKind.String
                && _byType.ContainsKey(value.GetValue<string>()))
                (byType.TryGetValue(value.GetValue<string>(), out var list) ? list : byType[value.GetValue<string>()] = []).Add(record);

        foreach (var (type, records) in byType)
        {
            var chain = _byType[type];
            var stored = VersionHeader.ReadSchemaVersion(root, type);
            if (stored >= chain.CurrentVersion)
                continue;

            var steps = chain.Steps
                .Where(step => step.Version > stored && step.Version <= chain.CurrentVersion)
                .OrderBy(step => step.Version)
                .ToList();

            foreach (var record in records)
                Migrate(record, steps);

            VersionHeader.WriteSchemaVersion(root, type, chain.CurrentVersion);
        }

        return root;
    }

    private void Migrate(JsonObject record, IReadOnlyList<IPluginSchemaStep> steps)
    {
        if (steps.Count == 0)
            return;

        var payload = _payloadProperty is null ? record : JsonCase.Get(record, _payloadProperty) as JsonObject;
        if (payload is null)
            return;

        var migrated = payload;
        foreach (var step in steps)
            migrated = step.Up(migrated);

        if (ReferenceEquals(migrated, payload))
            return;

        if (_payloadProperty is not null)
        {
            record[JsonCase.KeyOf(record, _payloadProperty) ?? _payloadProperty] = migrated.Parent is null ? migrated : migrated.DeepClone();
            return;
        }

        // The record is the payload: its content is replaced in place, so the container keeps it.
        var members = migrated.Select(pair => (pair.Key, Value: pair.Value?.DeepClone())).ToList();
        record.Clear();
        foreach (var (key, value) in members)
            record[key] = value;
    }
}
