/*
 * A dialect's paging outcome; any limit or skip not pushed stays in the residual.
 */
namespace Selravo.Connect.Sql.Core;

public readonly record struct PagingResult(string PagingClause, int? BareLimit, bool LimitPushed, bool SkipPushed);
