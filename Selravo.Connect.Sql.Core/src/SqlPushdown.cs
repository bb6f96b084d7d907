/*
 * Translated SQL clauses and their parameters, plus whatever the source could not apply, which
 * remains residual.
 */
using System.Data.Common;
using Selravo.Atlas.Shared.Pushdown;

namespace Selravo.Connect.Sql.Core;

internal readonly record struct SqlPushdown(
    string? WhereClause, string? OrderByClause, string? PagingClause,
    int? BareLimit,
    IReadOnlyList<DbParameter> Parameters,
    PushdownResidual Residual);
