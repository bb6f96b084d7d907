using System.Text;

namespace Selravo.Bridge.Sql.Core;

/// <summary>
/// The settings a SQL egress database connection needs, the same on every such database:
/// where it is and how long a database command may run.
/// </summary>
/// <param name="ConnectionString">
/// A fully-formed ADO.NET connection string for the configured database. Its credentials are the
/// connection's, supplied by the caller as configured, and never parsed or modified here.
/// </param>
/// <param name="CommandTimeout">How long a database command may run.</param>
public sealed record SqlEgressConnection(
    string ConnectionString,
    TimeSpan CommandTimeout)
{
    /// <summary>
    /// Replaces the record's generated member list so ToString and logging never print the
    /// connection string and its credentials.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append($"ConnectionString = [redacted], CommandTimeout = {CommandTimeout}");
        return true;
    }
}
