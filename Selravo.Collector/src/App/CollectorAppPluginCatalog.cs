/*
 * Builds the app-facing plugin list and per-type lookups for the collector host from PluginService
 * and ConfigService. ListAsync joins discovered plugins with catalog metadata, settings, examples
 * and a count of configured collectors of each type. The lookup methods return null when a type or
 * example is absent. TestAsync hands the request, config, plugins and logger factory to
 * CollectorTestProbe. All other methods compute synchronously and return a completed task,
 * ignoring the token.
 */
using Selravo.Core.Host.Plugins;

namespace Selravo.Collector.App;

/// <summary>
/// Collector host implementation of <see cref="IAppPluginCatalog"/>. Adapts the
/// collector's <see cref="PluginService"/> (catalog + settings + schema + examples) and
/// <see cref="ConfigService"/> (instance counts) into the enriched <see cref="AppPluginInfo"/>
/// shape.
/// </summary>
/// <remarks>
/// <see cref="TestAsync"/> delegates to <see cref="CollectorTestProbe"/>.
/// </remarks>
public sealed class CollectorAppPluginCatalog : IAppPluginCatalog
{
    private readonly PluginService plugins;
    private readonly ConfigService config;
    private readonly ILoggerFactory loggerFactory;

    /// <summary>Creates a new instance wired to the host's plugin discovery result.</summary>
    public CollectorAppPluginCatalog(PluginService plugins, ConfigService config, ILoggerFactory loggerFactory)
    {
        this.plugins = plugins;
        this.config = config;
        this.loggerFactory = loggerFactory;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<AppPluginInfo>> ListAsync(CancellationToken ct)
    {
        // Counts configured collectors per type name with ordinal, case-sensitive matching,
        // skipping collectors whose Type is null or empty; for example, collectors typed "A", "A",
        // "B" give A=2 and B=1.
        var instanceCounts = config.Collectors
            .Where(c => !string.IsNullOrEmpty(c.Type))
            .GroupBy(c => c.Type!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

        var infos = plugins.Plugins
            .Select(kvp =>
            {
                // The type name comes from the dictionary value, not the key, and it keys every
                // later lookup.
                var typeName = kvp.Value;
                // A plugin missing from the catalog still appears: DisplayName falls back to the
                // type name, and the other metadata is null or false.
                var entry = plugins.Catalog.TryGetValue(typeName, out var found) ? found : null;
                // Types with no configured collector report zero instances, and types with no
                // examples get an empty array.
                return new AppPluginInfo(
                    TypeName: typeName,
                    DisplayName: entry?.DisplayName ?? typeName,
                    Description: entry?.Description,
                    Category: entry?.Category,
                    DocsUrl: entry?.DocsUrl,
                    AssemblyName: entry?.AssemblyName,
                    AssemblyVersion: entry?.AssemblyVersion,
                    HasSchema: entry?.HasSchema ?? false,
                    SupportsTest: plugins.SupportsTest(typeName),
                    InstanceCount: instanceCounts.TryGetValue(typeName, out var n) ? n : 0,
                    SupportsReset: plugins.SupportsReset(typeName),
                    ExampleSettingsJson: plugins.Settings.TryGetValue(typeName, out var settings) ? settings : null,
                    Examples: (plugins.Examples.TryGetValue(typeName, out var rawExamples) ? rawExamples : [])
                        .Select(x => new AppPluginExample(x.Id, x.Name, x.Description))
                        .ToArray());
            })
            .ToArray();

        // The query was materialised with ToArray, so callers enumerating the list don't rerun it.
        return Task.FromResult<IReadOnlyList<AppPluginInfo>>(infos);
    }

    /// <inheritdoc />
    public Task<string?> GetSchemaAsync(string typeName, CancellationToken ct)
        => Task.FromResult(plugins.Schemas.TryGetValue(typeName, out var schema) ? schema : null);

    /// <inheritdoc />
    public Task<string?> GetDefaultsAsync(string typeName, CancellationToken ct)
        => Task.FromResult(plugins.Settings.TryGetValue(typeName, out var settings) ? settings : null);

    /// <inheritdoc />
    public Task<string?> GetExampleAsync(string typeName, string exampleId, CancellationToken ct)
        => Task.FromResult(plugins.TryGetExampleJson(typeName, exampleId, out var json) ? json : null);

    /// <inheritdoc />
    public Task<IResult> TestAsync(string typeName, AppPluginTestRequest body, CancellationToken ct)
        => CollectorTestProbe.RunAsync(
            typeName,
            body?.Settings,
            body?.InstanceId,
            config,
            plugins,
            loggerFactory,
            ct);
}
