/*
 * One datasource's catalog view: ids, optional alias, binding paths, templates.
 */
namespace Selravo.Atlas.Presentation.App;

public sealed record AppDatasourceCatalogEntry(
    string DatasourceId,
    string SurrogateId,
    string? Alias,
    IReadOnlyList<string> BindingPaths,
    IReadOnlyList<AppBindingTemplateEntry> Templates);
