/*
 * Lists three outcomes of refreshing a draft: refreshed, already current and conflicted.
 */
namespace Selravo.Atlas.Infrastructure.Sessions;

public enum DraftRefreshStatus
{
    Refreshed,
    AlreadyCurrent,
    Conflicted
}
