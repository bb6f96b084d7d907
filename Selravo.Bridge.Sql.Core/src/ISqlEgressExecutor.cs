namespace Selravo.Bridge.Sql.Core;

/// <summary>
/// Executes one batch per call against a target database. Each call is self-contained, so a
/// database restart just means the next call opens a fresh connection, and keeping the Atlas
/// redelivery watermark un-advanced on failure is sufficient for a retry.
/// </summary>
public interface ISqlEgressExecutor
{
    /// <summary>
    /// Executes <paramref name="sql"/> against <paramref name="connectionString"/> with the
    /// parameter sets in <paramref name="rows"/>. Throws when the database is unreachable or the
    /// statement fails; never swallows, so the caller (<c>SqlEgressWriter</c>) does not advance
    /// the Atlas watermark past a rowset that failed to execute.
    /// </summary>
    Task ExecuteBatchAsync(
        string connectionString,
        TimeSpan commandTimeout,
        string sql,
        IReadOnlyList<IReadOnlyList<SqlParam>> rows,
        CancellationToken cancellationToken);
}
