using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Selravo.Collector.Abstractions;
using Selravo.Collector.Plugins;
using Selravo.Core.API.HostSettings;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Core.UI.Schema;

namespace Selravo.Collector;

/// <summary>
/// The collector's plugin catalogue over the modules the plugin host serves right now: what is
/// loaded, each type's settings schema and default settings, the fields it marks secret, and
/// whether it can test a connection or reset an instance to one of its examples.
/// Everything is read from the host on each call (plugins deploy and undeploy while the host
/// runs); the reflection work per module is done once and kept while that module serves.
/// </summary>
public sealed class PluginService
{
    private const string Component = "PluginService";

    private static readonly JsonSerializerOptions DefaultsJson = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly CollectorPluginHost _host;
    private readonly ILogger<PluginService> _logger;

    // Per module instance, so a redeployed module (a new instance) is described afresh.
    private readonly Dictionary<ICollectorPluginModule, Description> _described = new(ReferenceEqualityComparer.Instance);
    private readonly Lock _gate = new();

    public PluginService(CollectorPluginHost host, ILogger<PluginService> logger)
    {
        _host = host;
        _logger = logger;
    }

    /// <summary>One catalogue entry: what a loaded plugin type says about itself.</summary>
    public sealed record PluginCatalogEntry(
        string TypeName,
        string DisplayName,
        string Description,
        string? Category,
        string? DocsUrl,
        string AssemblyName,
        string AssemblyVersion,
        bool HasSchema);

    /// <summary>One example a plugin ships, to start or reset an instance's settings from.</summary>
    public sealed record PluginExample(string Id, string Name, string Description, string Json);

    /// <summary>The loaded plugins: assembly name to plugin type name.</summary>
    public IReadOnlyDictionary<string, string> Plugins =>
        Describe().ToDictionary(d => d.Entry.AssemblyName, d => d.Entry.TypeName, StringComparer.Ordinal);

    /// <summary>The catalogue, by plugin type name.</summary>
    public IReadOnlyDictionary<string, PluginCatalogEntry> Catalog =>
        Describe().ToDictionary(d => d.Entry.TypeName, d => d.Entry, StringComparer.Ordinal);

    /// <summary>Each type's settings schema as JSON, for types whose settings shape is known.</summary>
    public IReadOnlyDictionary<string, string> Schemas =>
        Describe().Where(d => d.SchemaJson != null)
            .ToDictionary(d => d.Entry.TypeName, d => d.SchemaJson!, StringComparer.Ordinal);

    /// <summary>Each type's default settings as JSON: a new settings object with its defaults.</summary>
    public IReadOnlyDictionary<string, string> Settings =>
        Describe().Where(d => d.DefaultsJson != null)
            .ToDictionary(d => d.Entry.TypeName, d => d.DefaultsJson!, StringComparer.Ordinal);

    /// <summary>The examples each type ships.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<PluginExample>> Examples =>
        Describe().Where(d => d.Examples.Count > 0)
            .ToDictionary(d => d.Entry.TypeName, d => d.Examples, StringComparer.Ordinal);

    /// <summary>The loaded module that answers to this type, or null.</summary>
    public ICollectorPluginModule? TryGetModule(string? typeName) =>
        typeName != null && _host.GetModules().TryGetValue(typeName, out var module) ? module : null;

    /// <summary>Whether the type's module can test a connection from candidate settings.</summary>
    public bool SupportsTest(string? typeName) => TryGetModule(typeName) is ITestablePlugin<ICollectorPluginContext>;

    /// <summary>Whether the type ships examples an instance's settings can be reset to.</summary>
    public bool SupportsReset(string? typeName) =>
        TryGetModule(typeName) is { } module && Describe(module).Examples.Count > 0;

    /// <summary>
    /// The settings to reset an instance to: the named example, or the first one when no name is
    /// given. False when the type ships no such example.
    /// </summary>
    public bool TryGetResetJson(string typeName, string? exampleId, out string? json)
    {
        json = null;
        if (TryGetModule(typeName) is not { } module)
        {
            return false;
        }

        var examples = Describe(module).Examples;
        var example = exampleId == null
            ? examples.FirstOrDefault()
            : examples.FirstOrDefault(e => string.Equals(e.Id, exampleId, StringComparison.Ordinal));
        json = example?.Json;
        return example != null;
    }

    /// <summary>One example's settings JSON by its id.</summary>
    public bool TryGetExampleJson(string typeName, string exampleId, out string? json) =>
        TryGetResetJson(typeName, exampleId ?? "", out json);

    /// <summary>
    /// The property paths the type's schema marks secret; for a type that cannot be resolved, the
    /// host's well-known secret key names, so a broken instance is still redacted.
    /// </summary>
    public IReadOnlySet<string> SecretKeysFor(string? typeName)
    {
        if (TryGetModule(typeName) is { } module && Describe(module).SecretKeys is { } keys)
        {
            return keys;
        }

        return new HashSet<string>(HostSettingsEndpoints.WellKnownSecretKeys, StringComparer.OrdinalIgnoreCase);
    }

    private List<Description> Describe() => _host.GetModules().Values.Select(Describe).ToList();

    private Description Describe(ICollectorPluginModule module)
    {
        lock (_gate)
        {
            if (_described.TryGetValue(module, out var cached))
            {
                return cached;
            }

            // Modules no longer served are dropped, so an undeployed plugin's types can unload.
            var serving = _host.GetModules().Values.ToHashSet(ReferenceEqualityComparer.Instance);
            foreach (var stale in _described.Keys.Where(m => !serving.Contains(m)).ToList())
            {
                _described.Remove(stale);
            }

            var description = Build(module);
            _described[module] = description;
            return description;
        }
    }

    private Description Build(ICollectorPluginModule module)
    {
        var assembly = module.GetType().Assembly;
        var assemblyName = assembly.GetName();
        var settingsType = SettingsTypeOf(module);

        string? schemaJson = null;
        IReadOnlySet<string>? secretKeys = null;
        string? defaultsJson = null;
        if (settingsType != null)
        {
            try
            {
                var schema = SchemaGenerator.Generate(settingsType);
                schemaJson = SchemaJsonSerializer.Serialize(schema, false);
                secretKeys = SecretFields.KeysOf(schema, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "{Component} schema generation failed for '{TypeName}'", Component, module.TypeName);
            }

            try
            {
                defaultsJson = JsonSerializer.Serialize(Activator.CreateInstance(settingsType), settingsType, DefaultsJson);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "{Component} default settings could not be built for '{TypeName}'", Component, module.TypeName);
            }
        }

        var entry = new PluginCatalogEntry(
            module.TypeName,
            module.DisplayName ?? module.TypeName,
            module.Description ?? "",
            module.Category,
            module.DocsUrl,
            assemblyName.Name ?? module.TypeName,
            assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? assemblyName.Version?.ToString() ?? "",
            schemaJson != null);

        return new Description(entry, schemaJson, defaultsJson, secretKeys, ExamplesOf(module));
    }

    /// <summary>
    /// The examples a module ships: those of a module that declares
    /// <see cref="IResettablePlugin{TContext}"/>; any other type has none and cannot be reset.
    /// </summary>
    private static IReadOnlyList<PluginExample> ExamplesOf(ICollectorPluginModule module) =>
        module is IResettablePlugin<ICollectorPluginContext> resettable
            ? resettable.Examples.Select(e => new PluginExample(e.Id, e.Name, e.Description, e.Json)).ToList()
            : [];

    /// <summary>
    /// The first concrete <see cref="ICollectorSettings"/> type in the module's assembly.
    /// </summary>
    private static Type? SettingsTypeOf(ICollectorPluginModule module) =>
        module.GetType().Assembly.GetTypes().FirstOrDefault(
            t => typeof(ICollectorSettings).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract);

    private sealed record Description(
        PluginCatalogEntry Entry,
        string? SchemaJson,
        string? DefaultsJson,
        IReadOnlySet<string>? SecretKeys,
        IReadOnlyList<PluginExample> Examples);
}
