using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Selravo.Bridge.Api;
using Selravo.Bridge.Plugins;
using Selravo.Core.Host.Plugins;

namespace Selravo.Bridge.App;

/// <summary>
/// Plugin catalog for the Bridge instance. Wraps the framework's existing
/// ported machinery (BridgePluginService, BridgeSupervisor, BridgeTestProbe,
/// InstanceProjector, BridgeConfigWriter) so the generic plugin endpoints
/// speak the same data Bridge's UI already renders.
/// </summary>
public sealed class BridgeAppPluginCatalog : IAppPluginCatalog
{
    private readonly BridgeSupervisor _manager;
    private readonly InstanceProjector _projector;
    private readonly BridgePluginService _plugins;
    private readonly BridgeConfigWriter _writer;
    private readonly ILoggerFactory _loggerFactory;

    public BridgeAppPluginCatalog(
        BridgeSupervisor manager,
        InstanceProjector projector,
        BridgePluginService plugins,
        BridgeConfigWriter writer,
        ILoggerFactory loggerFactory)
    {
        _manager = manager;
        _projector = projector;
        _plugins = plugins;
        _writer = writer;
        _loggerFactory = loggerFactory;
    }

    /// <summary>
    /// Instances with a null or empty Type are dropped before grouping, so they count toward no
    /// plugin. Type matching is ordinal, so "Http" and "http" are counted separately.
    /// </summary>
    public Task<IReadOnlyList<AppPluginInfo>> ListAsync(CancellationToken ct)
    {
        // Count active instances per plugin type so the UI can show "in use".
        var counts = _projector.ProjectAll()
            .Where(i => !string.IsNullOrEmpty(i.Type))
            .GroupBy(i => i.Type!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

        // Every loaded module is listed, even with no instances; types present only in instance
        // configs are not listed. InUseCount falls back to 0 when no instance names this type.
        var items = _manager.GetLoadedModules()
            .Select(m => new AppPluginInfo(
                TypeName:        m.TypeName,
                DisplayName:     m.DisplayName,
                Description:     m.Description,
                Category:        m.Category,
                DocsUrl:         m.DocsUrl,
                AssemblyName:    m.AssemblyName,
                AssemblyVersion: m.AssemblyVersion,
                HasSchema:       _plugins.HasSchema(m.TypeName),
                SupportsTest:    _plugins.SupportsTest(m.TypeName),
                InstanceCount:   counts.TryGetValue(m.TypeName, out var c) ? c : 0))
            .ToArray();

        return Task.FromResult<IReadOnlyList<AppPluginInfo>>(items);
    }

    public Task<string?> GetSchemaAsync(string typeName, CancellationToken ct) =>
        Task.FromResult<string?>(_plugins.GetSchema(typeName));

    /// <summary>
    /// Returns null when typeName matches no loaded module by ordinal comparison; otherwise every
    /// loaded type gets the same generic new-instance config JSON.
    /// </summary>
    public Task<string?> GetDefaultsAsync(string typeName, CancellationToken ct)
    {
        // Bridge has no per-type defaults today -- return the canonical
        // instance config shape as a starting point if the type is loaded.
        var loaded = _manager.GetLoadedModules().Any(m => string.Equals(m.TypeName, typeName, StringComparison.Ordinal));
        return Task.FromResult<string?>(loaded ? BridgeConfigWriter.NewInstanceConfig().ToJsonString() : null);
    }

    /// <summary>
    /// No examples exist for any type, so this always yields null whatever the id.
    /// </summary>
    public Task<string?> GetExampleAsync(string typeName, string exampleId, CancellationToken ct) =>
        Task.FromResult<string?>(null);

    /// <summary>
    /// body may be null; then both instanceId and settingsJson reach the probe as null, and the
    /// probe decides the response.
    /// </summary>
    public Task<IResult> TestAsync(string typeName, AppPluginTestRequest body, CancellationToken ct) =>
        BridgeTestProbe.RunAsync(
            typeName:        typeName,
            instanceId:      body?.InstanceId,
            candidateSettingsJson: body?.Settings?.GetRawText(),
            writer:          _writer,
            manager:         _manager,
            loggerFactory:   _loggerFactory,
            requestAborted:  ct);
}
