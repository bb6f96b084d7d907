/*
 * Wraps an ILogger so that each entry it writes carries a collector's identity. Tag builds the
 * wrapper from CollectorLogProperties.Identity, and the constructor copies those pairs into an
 * array once. Log then opens a scope holding that array around each inner call. The other members
 * forward to the inner logger unchanged.
 */
using Microsoft.Extensions.Logging;

namespace Selravo.Collector;

/// <summary>
/// Tags a logger with a collector's identity (<see cref="CollectorLogProperties"/>) by
/// opening a scope around <see cref="Log{TState}"/>.
/// </summary>
internal sealed class CollectorIdentityLogger : ILogger
{
    private readonly ILogger _inner;
    private readonly KeyValuePair<string, object>[] _identity;

    private CollectorIdentityLogger(ILogger inner, IReadOnlyDictionary<string, string> identity)
    {
        _inner = inner;
        // The pairs are stored with object values so the array can be passed straight to
        // BeginScope as structured scope state.
        _identity = identity.Select(kv => new KeyValuePair<string, object>(kv.Key, kv.Value)).ToArray();
    }

    public static ILogger Tag(ILogger inner, string id, string name)
        => new CollectorIdentityLogger(inner, CollectorLogProperties.Identity(id, name));

    /// <summary>
    /// Scopes opened by callers go through untagged, because the identity is only added inside Log.
    /// </summary>
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => _inner.BeginScope(state);

    public bool IsEnabled(LogLevel logLevel) => _inner.IsEnabled(logLevel);

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        // Checking first avoids opening a scope for an entry the inner logger would drop.
        if (!_inner.IsEnabled(logLevel))
            return;

        using (_inner.BeginScope(_identity))
            _inner.Log(logLevel, eventId, state, exception, formatter);
    }
}
