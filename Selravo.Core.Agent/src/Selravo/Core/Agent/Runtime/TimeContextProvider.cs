using System;
using System.Collections.Generic;

using SelravoCoreAgentAbstractions = Selravo.Core.Agent.Abstractions;

using System.Threading;
using System.Threading.Tasks;
using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Runtime;

/// <summary>
/// Injects the current local date and time zone into the agent's context window on every turn
/// (app#1296). The hosted container has no real-time clock access, so without this fragment
/// the model can only guess what "today" means - a standup asking about "today" produced a
/// report whose commit list started yesterday's 3:44 PM, labelled as today. This is a pure
/// text fragment (no data access), so it has no RowScopePolicy obligations and no auth.
/// </summary>
public sealed class TimeContextProvider : SelravoCoreAgentAbstractions.IContextProvider
{
    private readonly TimeProvider _timeProvider;

    public TimeContextProvider(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
    }

    public Task<IEnumerable<ContextFragment>> GetContextAsync(
        IDictionary<string, string> parameters,
        CancellationToken ct = default)
    {
        // A TimeProvider is used so tests can pin both the clock and the zone; the date is read
        // once so the long-form date and the ISO date always agree.
        DateTimeOffset localNow = _timeProvider.GetLocalNow();
        TimeZoneInfo zone = _timeProvider.LocalTimeZone;

        // Composer-style pinned metadata uses Markdown so agent-client renders fragments
        // faithfully (app#1502).
        string content =
            $"Today is **{localNow:dddd, d MMMM yyyy}** (ISO date {localNow:yyyy-MM-dd}) in the " +
            $"**{zone.Id}** time zone (offset {localNow:zzz} from UTC). " +
            "Resolve every relative time expression the user gives - \"today\", \"yesterday\", " +
            "\"this week\", \"the last N days\", \"this month\", \"quarter to date\", " +
            "\"year to date\" - against this date and time zone. This date advances once per day; " +
            "when a question needs the exact current time of day rather than the calendar date, " +
            "use the GetCurrentTime tool if it is available, and otherwise say so rather than guessing.";

        return Task.FromResult<IEnumerable<ContextFragment>>(
            new[] { new ContextFragment("Current Date", content, 3) });
    }
}
