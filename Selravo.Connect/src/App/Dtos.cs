/*
 * Defines request records for atlas and connector edits, plus a plugin catalog that answers app
 * queries from Connect's plugin registry and its configuration. Listing pairs each registered
 * plugin with the number of configured connectors of its type. Schema and defaults are plain
 * lookups by type name. Testing checks an optional settings override and passes it, with the
 * config and supervisor, to the shared probe helper.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Selravo.Connect;
using Selravo.Connect.Abstractions;
using Selravo.Connect.Hubs;
using Selravo.Connect.Plugins;
using Selravo.Core.Host.Plugins;
using System.Text.Json.Nodes;
using Selravo.Core.Agent;
using Selravo.Core.Logging;
using Selravo.Starter.Services.Connect;

namespace Selravo.Connect.App;

public sealed record CreateAtlasRequest(string Name, string? Alias = null);

public sealed record UpdateAtlasRequest(
    string Name,
    string Host,
    int? Port,
    bool? UseTls,
    int ReconnectDelaySeconds,
    string? Alias = null,
    string? Description = null,
    AtlasAuthEditRequest? Auth = null);

/// <summary>Connect-specific plugin catalog backed by Connect's PluginService.</summary>
public sealed class ConnectAppPluginCatalog : IAppPluginCatalog
{
    private readonly PluginService _plugins;
    private readonly ConfigService _config;
    private readonly ConnectorSupervisor _manager;
    private readonly ILoggerFactory _loggerFactory;

    public ConnectAppPluginCatalog(
        PluginService plugins,
        ConfigService config,
        ConnectorSupervisor manager,
        ILoggerFactory loggerFactory)
    {
        _plugins = plugins;
        _config = config;
        _manager = manager;
        _loggerFactory = loggerFactory;
    }

    public Task<IReadOnlyList<AppPluginInfo>> ListAsync(CancellationToken ct)
    {
        // Connectors with a null or empty Type are skipped, and types compare case-sensitively, so
        // "Http" and "http" are counted apart. Example: types A, A, B give {A: 2, B: 1}.
        var instanceCounts = _config.Connectors
            .Where(c => !string.IsNullOrEmpty(c.Type))
            .GroupBy(c => c.Type, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

        var list = _plugins.Catalog.Values.Select(p => new AppPluginInfo(
            p.TypeName, p.DisplayName, p.Description, p.Category, p.DocsUrl,
            p.AssemblyName, p.AssemblyVersion, p.HasSchema, p.SupportsTest,
            instanceCounts.TryGetValue(p.TypeName, out var n) ? n : 0))
            .ToArray();
        return Task.FromResult<IReadOnlyList<AppPluginInfo>>(list);
    }

    /// <summary>
    /// An unknown type name yields null rather than throwing.
    /// </summary>
    public Task<string?> GetSchemaAsync(string typeName, CancellationToken ct) =>
        Task.FromResult(_plugins.Schemas.TryGetValue(typeName, out var v) ? v : null);

    public Task<string?> GetDefaultsAsync(string typeName, CancellationToken ct) =>
        Task.FromResult(_plugins.Defaults.TryGetValue(typeName, out var v) ? v : null);

    /// <summary>
    /// Examples are not served by this catalog, so every id yields null.
    /// </summary>
    public Task<string?> GetExampleAsync(string typeName, string exampleId, CancellationToken ct) =>
        Task.FromResult<string?>(null);

    public Task<IResult> TestAsync(string typeName, AppPluginTestRequest? body, CancellationToken ct)
    {
        JsonObject? settingsOverride = null;
        // A missing body, missing settings, or a JSON null or undefined value leaves
        // settingsOverride null.
        if (body?.Settings is { } raw && raw.ValueKind is not (System.Text.Json.JsonValueKind.Null or System.Text.Json.JsonValueKind.Undefined))
        {
            // Valid JSON that is not an object, such as [1] or 5, gets a 400 response before any
            // probe runs.
            if (JsonNode.Parse(raw.GetRawText()) is not JsonObject root)
            {
                return Task.FromResult(Results.BadRequest(new { error = "settings must be a JSON object." }));
            }

            settingsOverride = root;
        }

        // InstanceId may be null and is passed on unchanged.
        return ConnectorProbeSupport.RunTestAsync(typeName, body?.InstanceId, settingsOverride, _config, _manager, _loggerFactory, ct);
    }
}

public sealed record AddConnectorRequest(
    string Type,
    string? Name = null,
    string? Alias = null,
    string? Description = null,
    JsonNode? Settings = null,
    List<string>? Atlases = null);

public sealed record UpdateConnectorRecordRequest(
    string Name,
    string Alias,
    string Description,
    JsonNode? Settings,
    string? Type = null);

public sealed record SetEnabledRequest(bool Enabled);
