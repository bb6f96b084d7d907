using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Selravo.Connect.Abstractions;
using Selravo.Core.API.HostSettings;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Core.UI.Schema;

namespace Selravo.Connect.Plugins;

/// <summary>
/// The host side of the connector plugin catalogue and of the secret seam: for every loaded
/// module, its catalogue entry, the schema and default settings the console builds an instance's
/// settings form from, the fields its settings declare as secret and the paths that hold a
/// connection-auth mode. Modules come from the supervisor on every call, so a plugin loaded or
/// reloaded at run time is listed at once; what is derived from a module is computed once per
/// loaded module.
/// </summary>
public sealed class PluginService
{
    private const string Component = "PluginService";
    private static readonly JsonSerializerOptions DefaultsJson = new() { Converters = { new JsonStringEnumConverter() } };
    private readonly ConditionalWeakTable<IConnectorPluginModule, Derived> _derived = new();
    private readonly ConnectorSupervisor _manager;
    private readonly ILogger<PluginService> _logger;

    private sealed record Derived(PluginCatalogEntry Entry, string? Schema, string? Defaults, IReadOnlySet<string> SecretKeys, IReadOnlyList<string[]> AuthModePaths);

    public PluginService(ConnectorSupervisor manager, ILogger<PluginService> logger)
    {
        _manager = manager;
        _logger = logger;
    }

    /// <summary>Every loaded plugin type, keyed by type name.</summary>
    public IReadOnlyDictionary<string, PluginCatalogEntry> Catalog => Project(d => d.Entry);

    /// <summary>Settings schema JSON per type; types whose settings type cannot be found are absent.</summary>
    public IReadOnlyDictionary<string, string> Schemas => ProjectPresent(d => d.Schema);

    /// <summary>Default settings JSON per type, from a new settings object.</summary>
    public IReadOnlyDictionary<string, string> Defaults => ProjectPresent(d => d.Defaults);

    /// <summary>The type's schema-marked secret paths; the host's well-known key names when the type is not loaded.</summary>
    public IReadOnlySet<string> SecretKeysFor(string? typeName) =>
        Find(typeName)?.SecretKeys ?? SecretKeysOf(schema: null);

    /// <summary>The paths of the type's settings that hold a connection-auth mode; empty when the type is not loaded.</summary>
    public IReadOnlyList<string[]> AuthModePathsFor(string? typeName) =>
        Find(typeName)?.AuthModePaths ?? Array.Empty<string[]>();

    /// <summary>The settings type's schema-marked secret paths, for a caller that holds the module itself.</summary>
    public static IReadOnlySet<string> SecretKeysOf(IConnectorPluginModule module)
    {
        var type = SettingsTypeOf(module);
        return SecretKeysOf(type == null ? null : SchemaGenerator.Generate(type));
    }

    /// <summary>The auth-mode paths of the module's settings type.</summary>
    public static IReadOnlyList<string[]> AuthModePathsOf(IConnectorPluginModule module)
    {
        var type = SettingsTypeOf(module);
        return type == null ? Array.Empty<string[]>() : ConnectionAuthModeFields.PathsOf(type);
    }

    private static IReadOnlySet<string> SecretKeysOf(PropertySchema? schema) => schema != null
        ? SecretFields.KeysOf(schema, StringComparer.OrdinalIgnoreCase)
        : new HashSet<string>(HostSettingsEndpoints.WellKnownSecretKeys, StringComparer.OrdinalIgnoreCase);

    /// <summary>The first concrete <see cref="IConnectorSettings"/> type in the module's assembly.</summary>
    private static Type? SettingsTypeOf(IConnectorPluginModule module) =>
        module.GetType().Assembly.GetTypes().FirstOrDefault(
            t => typeof(IConnectorSettings).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract);

    private Derived? Find(string? typeName) =>
        typeName != null && _manager.GetModules().TryGetValue(typeName, out var module) ? DerivedOf(module) : null;

    private IReadOnlyDictionary<string, T> Project<T>(Func<Derived, T> select) =>
        _manager.GetModules().ToDictionary(kv => kv.Key, kv => select(DerivedOf(kv.Value)), StringComparer.Ordinal);

    private IReadOnlyDictionary<string, string> ProjectPresent(Func<Derived, string?> select)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (type, module) in _manager.GetModules())
        {
            if (select(DerivedOf(module)) is { } value)
                result[type] = value;
        }
        return result;
    }

    private Derived DerivedOf(IConnectorPluginModule module) => _derived.GetValue(module, Build);

    private Derived Build(IConnectorPluginModule module)
    {
        string? schemaJson = null;
        string? defaults = null;
        PropertySchema? schema = null;
        IReadOnlyList<string[]> authPaths = Array.Empty<string[]>();
        try
        {
            var settingsType = SettingsTypeOf(module);
            if (settingsType != null)
            {
                schema = SchemaGenerator.Generate(settingsType);
                schemaJson = SchemaJsonSerializer.Serialize(schema, false);
                authPaths = ConnectionAuthModeFields.PathsOf(settingsType);
                if (settingsType.GetConstructor(Type.EmptyTypes) != null)
                    defaults = JsonSerializer.Serialize(Activator.CreateInstance(settingsType), settingsType, DefaultsJson);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{Component} could not describe the settings of plugin type '{TypeName}'", Component, module.TypeName);
        }

        var assembly = module.GetType().Assembly.GetName();
        var entry = new PluginCatalogEntry(
            module.TypeName,
            module.DisplayName ?? module.TypeName,
            module.Description ?? string.Empty,
            module.Category,
            module.DocsUrl,
            assembly.Name ?? string.Empty,
            assembly.Version?.ToString() ?? string.Empty,
            HasSchema: schemaJson != null,
            SupportsTest: module is ITestablePlugin<IConnectorPluginContext>);
        return new Derived(entry, schemaJson, defaults, SecretKeysOf(schema), authPaths);
    }
}
