using System.Collections.Concurrent;
using Selravo.Starter.Application.Logs;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Selravo.Starter;

/// <summary>
/// Takes the stdout/stderr lines of the supervised children and writes them into the Starter's own
/// log as one event per entry (continuation lines joined), tagged with the service and stack, so the
/// Starter's log endpoints and live stream show every child's output.
/// </summary>
public sealed class ServiceLogSink
{
    private readonly ConcurrentDictionary<string, LogLineCoalescer> _coalescers = new(StringComparer.Ordinal);

    /// <summary>One line of a child's output.</summary>
    public void Write(string serviceId, string serviceName, string stackId, string stackName, string line, bool isError)
    {
        if (string.IsNullOrEmpty(line))
            return;
        var parsed = LogLineParser.Parse(line, serviceId, stackId, stackName, serviceName, isError);
        var wasParsed = parsed.SourceContext is not null;
        _coalescers.GetOrAdd(serviceId, _ => new LogLineCoalescer(Emit)).Accept(parsed, wasParsed);
    }

    /// <summary>Emits a child's pending entry at once (on exit).</summary>
    public void Flush(string serviceId)
    {
        if (_coalescers.TryGetValue(serviceId, out var coalescer))
            coalescer.Flush();
    }

    private static void Emit(ParsedServiceLine entry)
    {
        Log.Logger
            .ForContext(Constants.SourceContextPropertyName, entry.SourceContext ?? entry.ServiceName)
            .ForContext(ServiceLogProperties.ServiceId, entry.ServiceId)
            .ForContext(ServiceLogProperties.ServiceName, entry.ServiceName)
            .ForContext(ServiceLogProperties.StackId, entry.StackId)
            .ForContext(ServiceLogProperties.StackName, entry.StackName)
            .Write(LevelOf(entry.Level), "{ServiceMessage:l}", entry.Message);
    }

    private static LogEventLevel LevelOf(string level) => level switch
    {
        "VRB" or "TRC" => LogEventLevel.Verbose,
        "DBG" => LogEventLevel.Debug,
        "WRN" => LogEventLevel.Warning,
        "ERR" or "FAI" => LogEventLevel.Error,
        "FTL" or "CRT" => LogEventLevel.Fatal,
        _ => LogEventLevel.Information
    };
}
