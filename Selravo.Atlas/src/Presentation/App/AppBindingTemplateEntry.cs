/*
 * Holds a binding template string alongside its typed parameter list.
 */
namespace Selravo.Atlas.Presentation.App;

public sealed record AppBindingTemplateEntry(
    string Template,
    IReadOnlyList<AppTemplateParameterEntry> Parameters);
