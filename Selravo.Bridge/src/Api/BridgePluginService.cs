using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Selravo.Bridge.Abstractions;
using Selravo.Bridge.Plugins;
using Selravo.Core.API.HostSettings;
using Selravo.Core.Configuration;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Core.UI.Schema;

namespace Selravo.Bridge.Api;

/// <summary>
/// The host side of the plugin catalogue and of the secret seam for Bridge plugin instances
/// (Bridge.md 2.10.13 and 2.10.16): the schema the console builds an instance's settings
/// form from, the loaded module that answers to a type, and the fields the plugin declares
/// as secret - the last is what every instance read and every instance write crosses so a
/// password never leaves the host in plain text and is never overwritten by its echo.
///
/// One generator-built schema per type, for the life of the process - the shape a type
/// carries does not change while the host runs, and generation takes a reflection pass over
/// the type's public properties.
/// </summary>
public sealed class BridgePluginService
{
    private const string Component = "BridgePluginService";
    private readonly ILogger<BridgePluginService> _logger;
    private readonly BridgeSupervisor _manager;
    /// <summary>
    /// Keys compare ordinally, so a type name differing only in case is a separate entry and a
    /// separate generation.
    /// </summary>
    private readonly Dictionary<string, string> _schemaCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HashSet<string>> _secretKeyCache = new(StringComparer.Ordinal);
    /// <summary>
    /// One lock guards both caches and the build that fills them, so two first requests for a type
    /// never generate its schema twice.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>Creates the service over the supervisor, which owns the loaded modules.</summary>
    public BridgePluginService(ILogger<BridgePluginService> logger, BridgeSupervisor manager)
    {
        _logger = logger;
        _manager = manager;
    }

    /// <summary>Whether the type has a schema the host can serve - i.e. a module declaring it is loaded.</summary>
    public bool HasSchema(string typeName) => GetSchema(typeName) != null;

    /// <summary>The loaded module that answers to this type, or null when no plugin declares it.</summary>
    public IBridgePluginModule? GetModule(string typeName) => _manager.GetModules().GetValueOrDefault(typeName);

    /// <summary>
    /// Whether the type's module supports connection testing. The capability is advertised
    /// on its own, outside the schema (Bridge.md 2.10.9.9): a plugin whose settings shape is
    /// otherwise fixed still tests, so the capability cannot ride inside the document.
    /// </summary>
    public bool SupportsTest(string typeName) => GetModule(typeName) is ITestablePlugin<IBridgePluginContext>;

    /// <summary>
    /// The type's settings schema as the JSON travelling the catalogue, built on first
    /// request and generated once; null when no plugin declares the type.
    /// </summary>
    public string? GetSchema(string typeName)
    {
        lock (_gate)
        {
            if (_schemaCache.TryGetValue(typeName, out var cached))
                return cached;

            // Build runs under the lock; a slow reflection pass holds up every other schema and
            // secret-key lookup until it returns.
            var schema = Build(typeName);
            // A null build is never cached, so a type whose module loads later gets its schema on
            // the next request.
            if (schema != null)
                _schemaCache[typeName] = SchemaJsonSerializer.Serialize(schema, false);
            return schema == null ? null : _schemaCache[typeName];
        }
    }

    /// <summary>
    /// The property paths schema-marked as secret for the type's settings shape, computed
    /// once from the schema itself (2.10.16.4). For a type the host cannot resolve, the
    /// host's well-known key names stand in.
    /// </summary>
    public IReadOnlySet<string> SecretKeysFor(string? typeName)
    {
        // A null type cannot key the dictionary, so it goes straight to the well-known key names
        // without touching the cache.
        if (typeName == null)
            return SecretKeysOf(schema: null);
        lock (_gate)
        {
            if (_secretKeyCache.TryGetValue(typeName, out var cached))
                return cached;

            var schema = Build(typeName);
            var keys = SecretKeysOf(schema);
            // Only resolved types are cached; the well-known fallback is rebuilt on each call, so
            // a module that loads later is picked up.
            if (schema != null)
                _secretKeyCache[typeName] = keys;
            return keys;
        }
    }

    /// <summary>
    /// The secret paths of the instance's settings shape; falls back to the host's well-known
    /// key names when the instance or its type cannot be resolved, so a broken instance still
    /// gets redaction.
    /// </summary>
    public async Task<IReadOnlySet<string>> SecretKeysForInstanceAsync(
        BridgeConfigWriter writer, string id, CancellationToken ct)
    {
        var (_, type) = await writer.GetInstanceTypeAsync(id, ct).ConfigureAwait(false);
        return SecretKeysFor(type);
    }

    /// <summary>The settings type's schema-marked secret paths, for a host that holds the module itself.</summary>
    internal static IReadOnlySet<string> SecretKeysOf(IBridgePluginModule module)
    {
        var type = SettingsTypeOf(module);
        // This path neither caches nor catches: a throwing generator propagates to the caller,
        // unlike Build.
        return SecretKeysOf(type == null ? null : SchemaGenerator.Generate(type));
    }

    /// <summary>The schema's marked paths, or the well-known key names when the type cannot be resolved.</summary>
    static HashSet<string> SecretKeysOf(PropertySchema? schema) => schema != null
        ? SecretFields.KeysOf(schema, StringComparer.OrdinalIgnoreCase)
        : new HashSet<string>(HostSettingsEndpoints.WellKnownSecretKeys, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The first concrete IBridgeSettings type in the module's assembly wins; with several, the
    /// pick follows GetTypes order.
    /// </summary>
    static Type? SettingsTypeOf(IBridgePluginModule module) =>
        module.GetType().Assembly.GetTypes().FirstOrDefault(
            t => typeof(IBridgeSettings).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract);

    PropertySchema? Build(string typeName)
    {
        // A type with no loaded module is not logged; only a failure while generating is.
        if (!_manager.GetModules().TryGetValue(typeName, out var module))
            return null;
        try
        {
            var settingsType = SettingsTypeOf(module);
            return settingsType == null ? null : SchemaGenerator.Generate(settingsType);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{Component} schema generation failed for '{TypeName}'", Component, typeName);
            return null;
        }
    }
}
