/*
 * Names one template parameter together with its declared parameter type.
 */
using Selravo.Atlas.Shared.Templates;

namespace Selravo.Atlas.Presentation.App;

public sealed record AppTemplateParameterEntry(
    string Name,
    TemplateParameterType Type);
