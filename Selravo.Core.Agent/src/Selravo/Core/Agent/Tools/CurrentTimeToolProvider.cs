using System.ComponentModel;
using Microsoft.Extensions.AI;
using Selravo.Core.Agent.Abstractions;

namespace Selravo.Core.Agent.Tools;

/// <summary>
///     Exposes the current wall-clock time as a tool, and lets us test time-dependent
///     behaviour against a fixed clock.
///
///     <para><b>Why this is a tool and not just prompt text.</b> Selravo is scheduled,
///         ad hoc and historical work — "the last hour", "since this morning", "show me
///         load for 10 Feb" — and every one of those questions has an implicit "now" or
///         "today" in it. The model has to be told what year it is, so the prompt
///         carries the date; that is cheap and static, and correct as far as it goes.</para>
///
///     <para>But a date is not a time of day, and "the last 15 minutes" needs one. Rather
///         than paying for a live clock on every conversation and every daily-briefing
///         run, the time is fetched on demand — a turn that never asks for it never
///         spends on it.</para>
///
///     <para><b>Why <see cref="TimeProvider" /> and not
///         <c>DateTimeOffset.Now</c>.</b> Selravo is a timeseries product; anything
///         time-dependent that cannot be reproduced on a test runner is a bug waiting.
///         Microsoft.Extensions.Time.Testing's <c>FakeTimeProvider</c> gives us a clock
///         that stands still and only moves when told to, so this class is exercised next
///         to <c>AdhocCaptureParsingTests</c> and <c>ConversationLogReaderTests</c> the
///         same way the rest of the parsing and windowing code is — with a value we chose,
///         not with <c>DateTimeOffset.Now</c>.</para>
///
///     <para><b>AlwaysAvailable</b>: there is nothing to
///         configure and nothing to connect to, so gating it on a credential or an
///         operator opt-in would only let the agent answer a question that needs no
///         privilege on a path that never asked for it.</para>
/// </summary>
public sealed class CurrentTimeToolProvider : IToolProvider
{
    private readonly TimeProvider _timeProvider;

    public CurrentTimeToolProvider(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
    }

    /// <inheritdoc />
    public string Name => nameof(CurrentTimeToolProvider);

    /// <inheritdoc />
    public bool AlwaysAvailable => true;

    /// <inheritdoc />
    public IEnumerable<AITool> GetTools()
    {
        yield return AIFunctionFactory.Create(GetCurrentTime, nameof(GetCurrentTime));
    }

    [Description(
        "Returns the exact current date and time right now, to the second, in the host's local time\r\n" +
        "zone and in UTC. Your system prompt already tells you today's CALENDAR DATE, so you do NOT\r\n" +
        "need this for \"today\", \"yesterday\", \"this week\", \"this month\", or \"year to date\" - resolve\r\n" +
        "those from the date you already have. Call this ONLY when a question needs the precise\r\n" +
        "current time of day: \"the last 15 minutes\", \"the past 2 hours\", \"since 9am this morning\",\r\n" +
        "\"how long ago was ...\". Takes no arguments.")]
    private string GetCurrentTime()
    {
        // Both readings come from the injected provider, so a fake clock fixes local time, UTC and
        // zone together.
        var local = _timeProvider.GetLocalNow();
        var utc = _timeProvider.GetUtcNow();
        // The zone is read from the same provider, so its Id matches the offset printed in the
        // local time.
        return Describe(local, utc, _timeProvider.LocalTimeZone);
    }

    // Deliberately one line, and deliberately spelling the weekday, the date AND the time -
    // this is the failure mode ADAPTIVE_DATE_RANGE_V1 exists to prevent. Giving the agent a year
    // (it already gets that in the system prompt) or a bare time of day (it would appear nowhere)
    // leaves it guessing the half it was not given.
    internal static string Describe(DateTimeOffset local, DateTimeOffset utc, TimeZoneInfo zone) =>
        $"Current time is {local:yyyy-MM-ddTHH:mm:sszzz} " +
        $"({local:dddd, d MMMM yyyy 'at' h:mm:ss tt}) in the {zone.Id} time zone. " +
        $"In UTC that is {utc:yyyy-MM-ddTHH:mm:ss}Z.";
}
