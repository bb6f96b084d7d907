namespace Selravo.Collector;

/// <summary>
/// Prefixes every logger category with the collector-instance scope so a <c>docker logs</c>
/// or log-file reader can tell which instance produced a line, without changing any
/// plugin's SDK constructor (each one builds its logger via the context's LoggerFactory).
/// </summary>
internal sealed class CollectorScopedLoggerFactory : Microsoft.Extensions.Logging.ILoggerFactory
{
    private readonly Microsoft.Extensions.Logging.ILoggerFactory _inner;
    private readonly string _instanceId;

    internal CollectorScopedLoggerFactory(Microsoft.Extensions.Logging.ILoggerFactory inner, string instanceId)
    {
        _inner = inner;
        _instanceId = instanceId;
    }

    public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName) =>
        _inner.CreateLogger("Selravo.Collector.Instance[" + _instanceId + "]." + categoryName);

    public void AddProvider(Microsoft.Extensions.Logging.ILoggerProvider provider) => _inner.AddProvider(provider);

    /// <summary>
    /// The inner factory is not disposed here and stays usable by whoever supplied it.
    /// </summary>
    public void Dispose()
    {
    }
}
