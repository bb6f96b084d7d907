namespace Selravo.Connect.Aveva.Historian;

/// <summary>
/// A SQL Server query's named parameter - safety-by-construction, expressed for
/// the AVEVA Historian pull connector's never-concatenate-a-value rule: every query string
/// returned by <see cref="AvevaQueries"/> is paired with one instance of this record, and
/// the client primitive (<c>SqlClient.QueryAsync(string, params AvevaQueryParameter[])</c>)
/// creates the real <c>Microsoft.Data.SqlClient.SqlParameter</c> objects from them rather
/// than from raw string splicing.
/// </summary>
internal readonly record struct AvevaQueryParameter(string Name, object? Value);
