/*
 * Answers the query from InMemoryPublishingSink's buffer. It copies the buffer to an array, takes
 * the last entries up to a limit, reverses them so the last comes first, and maps each entry with
 * the configured identity keys.
 */
using MediatR;
using Selravo.Core.Logging.Sinks;

namespace Selravo.Core.Logging.Streaming;

public sealed class GetSelravoLogsQueryHandler(SelravoLogIdentityKeys identityKeys)
    : IRequestHandler<GetSelravoLogsQuery, IReadOnlyList<SelravoLogEntry>>
{
    private readonly SelravoLogIdentityKeys _identityKeys = identityKeys;

    public Task<IReadOnlyList<SelravoLogEntry>> Handle(
        GetSelravoLogsQuery request,
        CancellationToken cancellationToken)
    {
        // A zero or negative count falls back to 100, and the result is kept within 1 to 1000, so
        // 5000 becomes 1000.
        var limit = Math.Clamp(request.Count <= 0 ? 100 : request.Count, 1, 1000);
        var events = InMemoryPublishingSink.Instance.LogggedEvents.ToArray();
        IEnumerable<Serilog.Events.LogEvent> recent = events.Length <= limit
            ? events
            : events[^limit..];
        var entries = recent
            .Reverse()
            .Select(e => SelravoLogEntryMapper.From(e, _identityKeys.Keys))
            .ToList();
        return Task.FromResult<IReadOnlyList<SelravoLogEntry>>(entries);
    }
}
