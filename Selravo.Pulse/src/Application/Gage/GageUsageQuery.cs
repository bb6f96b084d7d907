using Selravo.Pulse.Domain.Gage;

namespace Selravo.Pulse.Application.Gage;

/// <summary>
/// Filters a usage-log stream by client, user, model, an inclusive time window, and status, newest
/// first. Empty or missing filters are ignored.
/// </summary>
public static class GageUsageQuery
{
    public static IReadOnlyList<UsageLogEntry> Filter(
        IEnumerable<UsageLogEntry> entries,
        string? clientId,
        string? userId,
        string? model,
        DateTime? from,
        DateTime? to,
        int? status)
    {
        IEnumerable<UsageLogEntry> q = entries;
        // Null and empty strings both mean no filter; matching uses ordinal string equality.
        if (!string.IsNullOrEmpty(clientId)) q = q.Where(e => e.ClientId == clientId);
        if (!string.IsNullOrEmpty(userId)) q = q.Where(e => e.UserId == userId);
        if (!string.IsNullOrEmpty(model)) q = q.Where(e => e.Model == model);
        // Both bounds are inclusive, so an entry stamped exactly at from or to is kept; a from
        // later than to yields an empty list.
        if (from is { } f) q = q.Where(e => e.Timestamp >= f);
        if (to is { } t) q = q.Where(e => e.Timestamp <= t);
        if (status is { } s) q = q.Where(e => e.Status == s);
        // Entries with equal timestamps keep their input order, since the sort is stable.
        return q.OrderByDescending(e => e.Timestamp).ToList();
    }
}
