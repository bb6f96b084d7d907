/*
 * Tag category with fixed numeric values: Instance is 0 and System is 1.
 */
namespace Selravo.Storage;

public enum TagType
{
    Instance = 0,
    System = 1,
}
