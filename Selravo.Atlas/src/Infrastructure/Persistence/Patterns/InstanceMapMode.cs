/*
 * Lists three instance map modes: singleton, static template and rowset template.
 */
namespace Selravo.Atlas.Infrastructure.Persistence.Patterns;

public enum InstanceMapMode
{
    Singleton,
    StaticTemplate,
    RowsetTemplate
}
