/*
 * Lists the three kinds of change a TrackedChange can record.
 */
namespace Selravo.Core.Domain.Abstractions;

public enum ChangeState
{
    Added,
    Modified,
    Deleted
}
