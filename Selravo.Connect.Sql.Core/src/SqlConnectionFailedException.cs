using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.Sql.Core;

/// <summary>
/// A failed connection attempt, carrying its classified result.
/// </summary>
internal sealed class SqlConnectionFailedException : Exception
{
    /// <summary>
    /// The classification of the failure, either unreachable or refused.
    /// </summary>
    public PluginConnectionResult Result { get; }

    public SqlConnectionFailedException(PluginConnectionResult result, Exception inner)
        : base(result.Reason ?? inner.Message, inner)
    {
        Result = result;
    }
}
