using Microsoft.Extensions.AI;
using Serilog.Events;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Logging.Sinks;
using LogEvent = Serilog.Events.LogEvent;

namespace Selravo.Core.Agent.Tools;

/// <summary>
/// OD-AGENT-AG15-06: lets the agent answer questions about the host it runs in, out of the
/// process's own Serilog in-memory buffer. <c>GetLogs</c> reads recent, structured log events with
/// optional time/instance/severity filters.
/// </summary>
public sealed partial class GetLogsToolProvider : IToolProvider
{
    /// <summary>
    /// Clamped into 1..MaxLimit wherever a limit is used. The tool description repeats 50 and 200,
    /// so change them together.
    /// </summary>
    internal const int DefaultLimit = 50;
    internal const int MaxLimit = 200;

    /// <summary>Appended where <see cref="Compose"/> has to shorten an event that is already over budget.</summary>
    private const string TruncationMarker = "\n[event cut: it alone is larger than the output budget]";

    /// <summary>
    /// Listed in LogEventLevel order, Verbose (0) through Fatal (5). TryParseLevel casts the
    /// matching index straight to the enum, so reordering changes which level a code selects.
    /// </summary>
    private static readonly string[] LevelCodes = ["VRB", "DBG", "INF", "WRN", "ERR", "FTL"];

    private readonly Func<IReadOnlyList<LogEvent>> _source;
    private readonly GetLogsFileReader? _files;
    private readonly IAgentExecutionContext? _context;
    private readonly int _maxChars;

    /// <param name="context">
    /// Supplies the acting user (MB-AGENT-13-01) for the required-role check. Optional: when null
    /// (the legacy tool path) the check is skipped and the tool stays available.
    /// </param>
    /// <param name="logsPath">
    /// The folder of the host's daily log files; null when the host keeps none, and then only the
    /// buffer answers.
    /// </param>
    public GetLogsToolProvider(AgentOptions options, AgentResilienceOptions resilience, IAgentExecutionContext? context, string? logsPath = null)
        : this(options, resilience,
            () => InMemoryPublishingSink.Instance.LogggedEvents.ToArray(),
            context,
            CreateFileReader(logsPath)) { }

    private static GetLogsFileReader? CreateFileReader(string? logsPath)
        => string.IsNullOrWhiteSpace(logsPath) ? null : new GetLogsFileReader(logsPath);

    /// <summary>Internal so the truncation and filter logic can be tested without the singleton sink.</summary>
    internal GetLogsToolProvider(
        AgentOptions options,
        AgentResilienceOptions resilience,
        Func<IReadOnlyList<LogEvent>> source,
        IAgentExecutionContext? context = null,
        GetLogsFileReader? files = null)
    {
        _source = source;
        _files = files;
        _context = context;
        // 40,000 characters when no tool-result budget is configured. Compose sizes the rendered
        // answer against this figure.
        _maxChars = resilience.ToolResultMaxCharsOrNull ?? 40000;

        // Mirrors EmbeddedSqlServerToolProvider: blank means no role gate.
        RequiredRole = string.IsNullOrWhiteSpace(options.BuiltInToolsRequiredRole)
            ? null
            : options.BuiltInToolsRequiredRole;
    }

    /// <inheritdoc />
    public string Name => "GetLogsToolProvider";

    /// <inheritdoc />
    public string? RequiredRole { get; }

    /// <inheritdoc />
    public bool AlwaysAvailable => true;

    /// <inheritdoc />
    public IEnumerable<AITool> GetTools()
    {
        yield return AIFunctionFactory.Create(GetLogs, "GetLogs");
    }

    /// <summary>Gets application log events from this host's own in-memory Serilog buffer.</summary>
    /// <param name="from">Start of the window (inclusive), ISO 8601 with an offset or Z. Optional.</param>
    /// <param name="to">End of the window (inclusive), ISO 8601 with an offset or Z. Optional.</param>
    /// <param name="limit">Maximum number of events. Default 50, hard max 200.</param>
    /// <param name="instanceId">Only events for this instance id. Optional.</param>
    /// <param name="level">Minimum level (VRB, DBG, INF, WRN, ERR, FTL). Optional.</param>
    [Description("Get application log events from this host's in-memory log buffer (the newest 1,000 events\r\n" +
                 "since the host started; a restart empties it). Each event prints as\r\n" +
                 "'<UTC timestamp> <level> <source context>: <message>', followed by its full exception text when\r\n" +
                 "it has one. Events are listed oldest first. Without from and to, returns the newest events.\r\n" +
                 "With from and/or to, returns the events inside that window and states what span the buffer\r\n" +
                 "covers, so a window that starts before the buffer's oldest event is reported as partly covered.\r\n" +
                 "When from is earlier than the buffer's oldest event and the host keeps log files, the window is\r\n" +
                 "read from the daily log files instead (the last 7 files, which survive a restart) and the\r\n" +
                 "response names them; their lines carry no source context. All parameters are optional.")]
    private string GetLogs(
        [Description("Start of the window, inclusive. ISO 8601 with an offset or Z, e.g. 2026-10-05T14:00:00Z.")] string? from = null,
        [Description("End of the window, inclusive. ISO 8601 with an offset or Z, e.g. 2026-10-05T15:00:00Z.")] string? to = null,
        [Description("Maximum number of events to return. Default 50, max 200. When more match, the newest are returned.")] int limit = DefaultLimit,
        [Description("Only events for this instance id: its source context contains [id] or its message contains the id.")] string? instanceId = null,
        [Description("Minimum level, one of VRB, DBG, INF, WRN, ERR, FTL (case-insensitive). WRN returns warnings, errors and fatals.")] string? level = null)
    {
        // Checked before any argument is parsed, so a caller without the role gets this error
        // whatever it passed.
        if (!HoldsTheRequiredRole())
        {
            return "Error: GetLogs requires the " + RequiredRole + " role.";
        }

        if (!TryParseTimestamp(from, out DateTimeOffset? windowStart))
        {
            return "Error: 'from' is not a valid ISO 8601 timestamp with an offset or Z.";
        }

        if (!TryParseTimestamp(to, out DateTimeOffset? windowEnd))
        {
            return "Error: 'to' is not a valid ISO 8601 timestamp with an offset or Z.";
        }

        // Equal bounds are allowed. Both ends are inclusive, so from == to selects events at
        // exactly that instant.
        if (windowStart is { } s && windowEnd is { } e && s > e)
        {
            return "Error: 'from' must not be later than 'to'.";
        }

        if (!TryParseLevel(level, out LogEventLevel? minimumLevel))
        {
            return "Error: 'level' must be one of " + string.Join(", ", LevelCodes) + ".";
        }

        IReadOnlyList<LogEvent> buffer = _source();

        // explainer 38.3: when the window starts before the buffer's oldest event and the host
        // keeps log files, the daily files are the ones that cover it - read them instead, and say
        // what was read. When the files hold nothing, the buffer answers.
        string? fallback = null;
        // Only a given from can send the query to the files; a window with just to is always
        // answered from the buffer. An empty buffer counts as starting after any from.
        if (_files is not null && windowStart is { } fileStart && StartsBeforeBuffer(buffer, fileStart))
        {
            // The file reader gets the same 1..MaxLimit clamp as the buffer query.
            LogFileResult found = _files.Read(fileStart, windowEnd,
                Math.Clamp(limit, 1, MaxLimit), minimumLevel, instanceId);
            // A non-null OldestAvailable means the files hold events, and their answer is returned
            // even when nothing in them matches.
            if (found.OldestAvailable is not null)
            {
                return QueryFiles(found, fileStart, limit, instanceId, _maxChars);
            }

            fallback = found.Problems.Count > 0
                ? "The log files could not be read (" + string.Join(" ", found.Problems) + "); answering from the buffer."
                : "No log file holds an event yet; answering from the buffer.";
        }

        string answer = Query(buffer, windowStart, windowEnd, limit, instanceId, minimumLevel, _maxChars);
        // The note goes on its own line ahead of the buffer answer.
        return fallback is null ? answer : fallback + "\n" + answer;
    }

    /// <summary>True when the buffer is empty or the window is - even partly - before the buffer's oldest event.</summary>
    private static bool StartsBeforeBuffer(IReadOnlyList<LogEvent> buffer, DateTimeOffset start)
        => buffer.Count == 0 || start < buffer.Min(e => e.Timestamp);

    private bool HoldsTheRequiredRole()
    {
        // MB-AGENT-13-01: gated only when both a role is configured and an acting user is known -
        // unchanged for the legacy tool path, which supplies no user context.
        if (RequiredRole is null || _context?.ActingUser is null)
        {
            return true;
        }

        // Ordinal comparison, so role names must match exactly, including case.
        return _context.Roles.Contains(RequiredRole, StringComparer.Ordinal);
    }

    /// <summary>Filters and renders buffered events within the output budget.</summary>
    internal static string Query(
        IReadOnlyList<LogEvent> buffer,
        DateTimeOffset? windowStart,
        DateTimeOffset? windowEnd,
        int limit,
        string? instanceId,
        LogEventLevel? minimumLevel,
        int maxChars)
    {
        // A limit of 0 or below becomes 1, and anything over 200 becomes 200.
        limit = Math.Clamp(limit, 1, MaxLimit);

        // Returns before any header, so even a windowed query on an empty buffer gets only this
        // line.
        if (buffer.Count == 0)
        {
            return "The log buffer is empty: nothing has been logged since this host started.";
        }

        bool windowed = windowStart is not null || windowEnd is not null;
        // Min and Max rather than the first and last element, so the stated coverage does not
        // depend on the buffer's order.
        DateTimeOffset bufferStart = buffer.Min(e => e.Timestamp);
        DateTimeOffset bufferEnd = buffer.Max(e => e.Timestamp);

        var matched = new List<GetLogsLine>();
        foreach (LogEvent e in buffer)
        {
            if (windowStart is { } start && e.Timestamp < start) continue;
            if (windowEnd is { } end && e.Timestamp > end) continue;
            // Compares enum order, so a minimum of Warning also keeps Error and Fatal.
            if (minimumLevel is { } minimum && e.Level < minimum) continue;

            // The line is built before the instance test because the test reads the rendered
            // message and the source context. A blank instanceId disables the test; otherwise the
            // id is trimmed.
            GetLogsLine line = ToLine(e);
            if (!string.IsNullOrWhiteSpace(instanceId) && !MatchesInstance(line, instanceId.Trim())) continue;

            matched.Add(line);
        }

        var header = new StringBuilder();
        if (windowed)
        {
            header.Append(CultureInfo.InvariantCulture,
                $"The log buffer covers {FormatTimestamp(bufferStart)} to {FormatTimestamp(bufferEnd)} ({buffer.Count} events).");
            if (windowStart is { } start && start < bufferStart)
            {
                header.Append(" The window starts before the buffer's oldest event, so it is only partly covered.");
            }

            header.Append('\n');
        }

        // The header is empty unless a window was given.
        if (matched.Count == 0)
        {
            return header + (windowStart is { } s && s < bufferStart
                ? "No buffered events match; earlier events may exist outside the buffer."
                : "No buffered events match.");
        }

        // The newest matches within the limit, still oldest first.
        List<GetLogsLine> selected = matched.Count > limit
            ? matched.GetRange(matched.Count - limit, limit)
            : matched;

        // For example, 230 matches with limit 200 keep the last 200 in buffer order and report 30
        // beyond the limit.
        return Compose(header.ToString(), selected, matched.Count - selected.Count, limit, maxChars);
    }

    /// <summary>
    /// Explainer 38.3: answers a window the buffer does not reach from the daily log files,
    /// stating which files were read and that their lines carry no source context.
    /// </summary>
    private static string QueryFiles(LogFileResult found, DateTimeOffset windowStart, int limit, string? instanceId, int maxChars)
    {
        // The files were read with the clamped limit, and clamping here makes the trailer name
        // that same figure.
        limit = Math.Clamp(limit, 1, MaxLimit);

        bool partial = found.OldestAvailable is { } oldest && windowStart < oldest;

        var header = new StringBuilder();
        header.Append(CultureInfo.InvariantCulture,
            $"Source: log files {string.Join(", ", found.FilesRead)} (the window starts before the in-memory buffer's oldest event).");
        if (partial)
        {
            header.Append(CultureInfo.InvariantCulture,
                $" The oldest retained log file begins at {FormatTimestamp(found.OldestAvailable!.Value)}, so the window is only partly covered.");
        }

        if (!string.IsNullOrWhiteSpace(instanceId))
        {
            header.Append(" Log files carry no source context, so instanceId matched message text only.");
        }

        foreach (string problem in found.Problems)
        {
            header.Append(' ').Append(problem);
        }

        header.Append('\n');

        if (found.MatchCount == 0)
        {
            return header + (partial
                ? "No log file events match; earlier events may exist outside the retained files."
                : "No log file events match.");
        }

        // what the scan keeps is the newest matches; the rest were only counted, so name the real
        // cut on top of the query limit
        IReadOnlyList<GetLogsLine> selected = found.Events;
        // MatchCount minus the kept events is what the scan counted but dropped. It is capped at
        // int.MaxValue so the int cast cannot wrap.
        int beyondScan = (int)Math.Min(int.MaxValue, found.MatchCount - selected.Count);

        return Compose(header.ToString(), selected, beyondScan, limit, maxChars);
    }

    /// <summary>Renders the selected events under the header, within the output budget.</summary>
    /// <param name="beyondLimit">Number of events dropped because more matched than <paramref name="limit"/> allows.</param>
    private static string Compose(string header, IReadOnlyList<GetLogsLine> selected, int beyondLimit, int limit, int maxChars)
    {
        var lines = selected.Select(Render).ToList();
        // Lines are joined by single newlines. A header of 50 with lines of 100 and 80 gives 50 +
        // 180 + 1 = 231 characters.
        int full = header.Length + lines.Sum(l => l.Length) + Math.Max(0, lines.Count - 1);
        // The short path runs only when nothing was dropped; any drop, by limit or by budget, adds
        // a trailer.
        if (beyondLimit == 0 && full <= maxChars)
        {
            return header + string.Join('\n', lines);
        }

        // Budget check (MB-AGENT-09-01): keep the newest lines that fit and say plainly what is
        // missing. Too few to be useful means one event alone blew the budget - cut that event.
        int totalMatching = selected.Count + beyondLimit;
        // Built with both counts set to the total, which is an upper bound on the real trailer's
        // length, so reserving it here always leaves the real trailer enough room.
        string trailerBase = Trailer(totalMatching, totalMatching, limit, maxChars);
        // The extra 1 is the newline between the last kept line and the trailer.
        int available = maxChars - header.Length - trailerBase.Length - 1;

        int kept = 0;
        int used = 0;
        // Walks newest to oldest and stops at the first line that does not fit, so the kept lines
        // are always one unbroken newest run.
        for (int i = lines.Count - 1; i >= 0; i--)
        {
            // A separator is charged only between kept lines, not before the first.
            int cost = lines[i].Length + (kept > 0 ? 1 : 0);
            if (used + cost > available)
            {
                break;
            }

            used += cost;
            kept++;
        }

        string? cut = null;
        // No line fit, so the newest event alone is larger than the space left.
        if (kept == 0)
        {
            int room = available - TruncationMarker.Length;
            // When even the marker does not fit, nothing is shown and the trailer counts every
            // selected event as beyond the budget.
            if (room > 0)
            {
                // Keep the start of the newest event, so its timestamp, level and the head of its
                // message survive.
                string last = lines[^1];
                // With available at 300, room is 300 minus the marker length. A longer event is
                // cut to that many characters and the marker is appended.
                cut = last[..Math.Min(room, last.Length)] + TruncationMarker;
                kept = 1;
            }
        }

        // A cut event counts as shown, not as dropped.
        int beyondBudget = lines.Count - kept;
        var body = new StringBuilder(header);
        if (cut is not null)
        {
            body.Append(cut).Append('\n');
        }
        else if (kept > 0)
        {
            // Skip takes the kept newest lines while keeping them oldest first.
            body.Append(string.Join('\n', lines.Skip(lines.Count - kept))).Append('\n');
        }

        body.Append(Trailer(beyondLimit, beyondBudget, limit, maxChars));
        return body.ToString();
    }

    private static string Trailer(int beyondLimit, int beyondBudget, int limit, int maxChars)
    {
        var reasons = new List<string>();
        if (beyondLimit > 0)
        {
            reasons.Add($"{beyondLimit} beyond the limit of {limit}");
        }

        if (beyondBudget > 0)
        {
            reasons.Add($"{beyondBudget} because the output budget of {maxChars} characters was reached");
        }

        // For example: "(30 matching events not shown: 30 beyond the limit of 200. Narrow from and
        // to to see them.)". With both reasons, the leading count is their sum.
        return $"({beyondLimit + beyondBudget} matching events not shown: {string.Join(", ", reasons)}. " +
               "Narrow from and to to see them.)";
    }

    // --- rendering and parsing --------------------------------------------------------------------

    /// <summary>One event: an exact timestamp, the severity, the source context, then the message.</summary>
    internal static string Render(GetLogsLine e)
    {
        var text = new StringBuilder();
        text.Append(FormatTimestamp(e.Timestamp)).Append(' ').Append(LevelCode(e.Level));

        if (e.Source.Length > 0)
        {
            text.Append(' ').Append(e.Source);
        }

        // Only the message and the exception text are masked. Timestamp, level and source context
        // print as they are.
        text.Append(": ").Append(ToolOutputSecretMasker.Mask(e.Message));

        if (e.Exception is { } exception)
        {
            text.Append('\n').Append(ToolOutputSecretMasker.Mask(exception));
        }

        return text.ToString();
    }

    private static GetLogsLine ToLine(LogEvent e) => new(
        e.Timestamp,
        e.Level,
        SourceContext(e),
        e.RenderMessage(CultureInfo.InvariantCulture),
        e.Exception?.ToString());

    /// <summary>Instances log under a <c>[id]</c> source context or name their id in the message.</summary>
    internal static bool MatchesInstance(GetLogsLine e, string id)
        => e.Source.Contains("[" + id + "]", StringComparison.Ordinal)
           || e.Message.Contains(id, StringComparison.Ordinal);

    private static string SourceContext(LogEvent e)
        => e.Properties.TryGetValue("SourceContext", out LogEventPropertyValue? value) && value is ScalarValue { Value: string context }
            ? context
            : string.Empty;

    // UTC "Z" keeps the lines easy to order and compare against any timestamp the model cites.
    private static string FormatTimestamp(DateTimeOffset value)
        => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Any level past Error prints as FTL.
    /// </summary>
    private static string LevelCode(LogEventLevel level) => level switch
    {
        LogEventLevel.Verbose => "VRB",
        LogEventLevel.Debug => "DBG",
        LogEventLevel.Information => "INF",
        LogEventLevel.Warning => "WRN",
        LogEventLevel.Error => "ERR",
        _ => "FTL",
    };

    private static bool TryParseLevel(string? text, out LogEventLevel? level)
    {
        level = null;

        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        // Matching is case-insensitive and trimmed, so " wrn " selects Warning.
        int index = Array.FindIndex(LevelCodes, candidate => candidate.Equals(text.Trim(), StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return false;
        }

        level = (LogEventLevel)index;
        return true;
    }

    /// <summary>
    /// ISO 8601 with an offset or Z. A bare date or a local time would be read against the host's
    /// time zone and silently filter the wrong span, so those are rejected.
    /// </summary>
    private static bool TryParseTimestamp(string? text, out DateTimeOffset? value)
    {
        value = null;

        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        // This runs before parsing because DateTimeOffset.TryParse would read a value without an
        // offset in the host's local zone instead of rejecting it.
        if (!OffsetSuffix().IsMatch(text.Trim()))
        {
            return false;
        }

        // DateTimeStyles.None keeps the offset the caller stated. Filtering compares instants, so
        // any offset works.
        if (!DateTimeOffset.TryParse(text.Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTimeOffset parsed))
        {
            return false;
        }

        value = parsed;
        return true;
    }

    /// <summary>
    /// Only the end is checked here, and the parse checks the rest. Z, z, +02:00 and +0200 all
    /// pass, while "14:00:00" alone fails.
    /// </summary>
    [GeneratedRegex(@"(Z|[+-]\d{2}:?\d{2})$", RegexOptions.IgnoreCase)]
    private static partial Regex OffsetSuffix();
}
