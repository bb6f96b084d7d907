using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Context;
using Serilog.Core;
using Serilog.Core.Enrichers;
using Serilog.Extensions.Logging;

namespace Selravo.Core.Logging;

/// <summary>
/// Tags log events with the identity (e.g. SourceId / SourceName) of the instance they concern,
/// as plain string properties that the log streaming reads back by key.
/// </summary>
public static class LogIdentity
{
    /// <summary>
    /// Pushes the identity onto the ambient log context; every event logged on this flow carries
    /// it until the returned scope is disposed.
    /// </summary>
    public static IDisposable PushOneOff(IReadOnlyDictionary<string, string> identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        return LogContext.Push(ToEnrichers(identity));
    }

    /// <summary>
    /// A logger factory whose loggers stamp every event with the identity, for handing to one
    /// plug-in instance.
    /// </summary>
    public static ILoggerFactory CreateBoundFactory(IReadOnlyDictionary<string, string> identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        return new SerilogLoggerFactory(Log.Logger.ForContext(ToEnrichers(identity)));
    }

    private static ILogEventEnricher[] ToEnrichers(IReadOnlyDictionary<string, string> identity)
        => identity.Select(p => (ILogEventEnricher)new PropertyEnricher(p.Key, p.Value)).ToArray();
}
