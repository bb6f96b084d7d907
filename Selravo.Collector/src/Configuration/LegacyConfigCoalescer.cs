namespace Selravo.Collector.Configuration;

using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Migration;

using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// One-time relocation of the collector's config from the pre-rename home (<c>collector.config</c>
/// + <c>settings.config</c>, single collector) to the collector host's own
/// <b>collectors.config</b>. The legacy adapter <c>Settings</c> are nested under a single collector
/// record's <c>Settings</c>, and the names of the <c>Historians</c> map in
/// <c>historians.config</c> become that record's <c>HistorianIds</c>. Only the idle state
/// coalesces: <c>collectors.config</c> absent and the old <c>collector.config</c> present.
/// </summary>
internal static class LegacyConfigCoalescer
{
    public static bool IsUpgradePending(string configPath) =>
        !File.Exists(Path.Combine(configPath, "collectors.config"))
        && File.Exists(Path.Combine(configPath, "collector.config"));

    /// <summary>
    /// Writes <c>collectors.config</c> from the legacy files, retiring <c>collector.config</c> (and
    /// <c>settings.config</c> when its settings were carried over). No-op returning <c>false</c>
    /// unless <see cref="IsUpgradePending"/>.
    /// </summary>
    public static bool CoalesceIfNeeded(string configPath)
    {
        var newConfigFile = Path.Combine(configPath, "collectors.config");
        var legacyConfigFile = Path.Combine(configPath, "collector.config");
        var historianFile = Path.Combine(configPath, HistoriansConfigSchemas.ConfigFile);
        var legacySettingsFile = Path.Combine(configPath, "settings.config");

        // Coalescing only runs with collectors.config absent, so a rerun after success is a no-op
        // and never overwrites the new file.
        if (File.Exists(newConfigFile) || !File.Exists(legacyConfigFile))
        {
            return false;
        }

        using var document = JsonDocument.Parse(File.ReadAllText(legacyConfigFile), ConfigurationJson.ReadOptions);
        var root = document.RootElement;

        JsonNode? legacyHistorians = null;
        if (File.Exists(historianFile))
        {
            using var hdoc = JsonDocument.Parse(File.ReadAllText(historianFile), ConfigurationJson.ReadOptions);
            if (TryGetPropertyIgnoreCase(hdoc.RootElement, "Historians", out var map))
            {
                // Only the map's names are used below; the historians file itself is read but
                // never rewritten or retired here.
                legacyHistorians = JsonNode.Parse(map.GetRawText(), nodeOptions: null, ConfigurationJson.ReadOptions);
            }
        }

        JsonNode? legacySettings = null;
        if (File.Exists(legacySettingsFile))
        {
            using var sdoc = JsonDocument.Parse(File.ReadAllText(legacySettingsFile), ConfigurationJson.ReadOptions);
            if (TryGetPropertyIgnoreCase(sdoc.RootElement, "Settings", out var settings))
            {
                legacySettings = JsonNode.Parse(settings.GetRawText(), nodeOptions: null, ConfigurationJson.ReadOptions);
            }
        }

        // Absent properties leave the element at its default, whose kind is Undefined; the checks
        // below rely on that.
        TryGetPropertyIgnoreCase(root, "Type", out var type);
        TryGetPropertyIgnoreCase(root, "Dataset", out var dataset);
        TryGetPropertyIgnoreCase(root, "Active", out var active);

        JsonArray historianIds = [];
        if (legacyHistorians is JsonObject historianMap)
        {
            foreach (var (historianName, _) in historianMap)
            {
                historianIds.Add(historianName);
            }
        }

        JsonObject collector = new()
        {
            ["Id"] = (type.ValueKind != JsonValueKind.Undefined
                ? type.GetString()?.ToLowerInvariant()
                : "collector") + "-1",
            ["Type"] = type.ValueKind != JsonValueKind.Undefined ? type.GetString() : null,
            ["Dataset"] = dataset.ValueKind != JsonValueKind.Undefined ? dataset.GetString() : null,
            ["Active"] = active.ValueKind != JsonValueKind.Undefined && active.GetBoolean(),
            ["Settings"] = legacySettings,
            ["HistorianIds"] = historianIds,
        };

        var newConfig = new JsonObject
        {
            ["Collectors"] = new JsonArray { collector },
        };

        // The new file is written atomically first, so a failure before retirement leaves the
        // legacy files to coalesce again.
        ConfigFileWriter.WriteAtomic(newConfigFile, newConfig.ToJsonString(ConfigurationJson.WriteOptions));

        // Retire the consumed legacy files only once collectors.config is on disk.
        ConfigFileWriter.RetireConsumed(legacyConfigFile, SemVer.Zero);
        // settings.config is retired only when a Settings block was carried over, so a file
        // without one stays on disk.
        if (legacySettings is not null)
        {
            ConfigFileWriter.RetireConsumed(legacySettingsFile, SemVer.Zero);
        }

        return true;
    }

    private static bool TryGetPropertyIgnoreCase(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }
}
