using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.Sql.Core;

/// <summary>
/// Where the SQL drivers put the line between a wrong address and a live server that
/// refused - shared so every driver classifies the same way.
/// </summary>
public static class SqlConnectionFailure
{
    /// <param name="driverRefused">The driver's own check for an exception that means the server answered and said no; any exception in the chain that matches counts as refused.</param>
    public static PluginConnectionResult Classify(Exception failure, Func<Exception, bool>? driverRefused = null)
    {
        // The message is built once and shared by both outcomes.
        string message = PluginFailure.Describe(failure);

        // ArgumentException is counted as refused rather than unreachable. A rejected TLS
        // handshake means something answered, so it counts as refused too. Every other failure is
        // treated as unreachable.
        if (failure is ArgumentException
            || TlsRejection.IsIn(failure)
            || (driverRefused is not null && ExceptionChain.Walk(failure).Any(driverRefused)))
            return PluginConnectionResult.Refused(message);

        return PluginConnectionResult.Unreachable(message);
    }
}
