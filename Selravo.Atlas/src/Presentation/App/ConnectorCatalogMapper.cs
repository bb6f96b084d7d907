/*
 * Projects registered connectors into app catalog entries, optionally keeping just one connector
 * id. Each connector's advertisement becomes an entry carrying its registration time and
 * connection id. Each advertised datasource is mapped with a surrogate id, a normalized alias and
 * binding paths that default to empty. Its templates are expanded into the placeholder parameters
 * found in each template string.
 */
using Selravo.Atlas.Infrastructure.Connectors;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Templates;

namespace Selravo.Atlas.Presentation.App;

internal static class ConnectorCatalogMapper
{
    /// <summary>
    /// A null connectorId keeps every connector; otherwise matching is ordinal, so an id differing
    /// only in case is excluded. ToArray runs the filter once, so the result no longer depends on
    /// the snapshot sequence.
    /// </summary>
    public static IReadOnlyList<AppConnectorCatalogEntry> Project(
        IEnumerable<RegisteredConnector> snapshot,
        string? connectorId = null) =>
        snapshot
            .Where(c => connectorId is null
                        || string.Equals(c.Advertisement.ConnectorId, connectorId, StringComparison.Ordinal))
            .Select(Project)
            .ToArray();

    private static AppConnectorCatalogEntry Project(RegisteredConnector registered)
    {
        var datasources = registered.Advertisement.Datasources
            .Select(d => new AppDatasourceCatalogEntry(
                DatasourceId: d.DatasourceId,
                SurrogateId: DatasourceSurrogates.Primary(d),
                Alias: NormalizeAlias(d.Alias),
                BindingPaths: d.BindingPaths ?? Array.Empty<string>(),
                Templates: ProjectTemplates(d.Templates)))
            .ToArray();

        // The registration's ConnectionId is exposed to the app under the name TransportId.
        return new AppConnectorCatalogEntry(
            ConnectorId: registered.Advertisement.ConnectorId,
            DisplayName: registered.Advertisement.DisplayName,
            RegisteredAt: registered.RegisteredAt,
            TransportId: registered.ConnectionId,
            Datasources: datasources);
    }

    /// <summary>Treat whitespace-only aliases as "no alias declared" — operators must see surrogates instead of blanks.</summary>
    private static string? NormalizeAlias(string? alias) =>
        string.IsNullOrWhiteSpace(alias) ? null : alias;

    private static IReadOnlyList<AppBindingTemplateEntry> ProjectTemplates(IReadOnlyList<string>? templates)
    {
        // Null and empty template lists both yield an empty array, so consumers never receive null
        // here.
        if (templates is null || templates.Count == 0)
            return Array.Empty<AppBindingTemplateEntry>();

        return templates
            .Select(t => new AppBindingTemplateEntry(
                Template: t,
                Parameters: TemplateCompiler.Placeholders(t)
                    .Select(p => new AppTemplateParameterEntry(p.Name, p.Type))
                    .ToArray()))
            .ToArray();
    }
}
