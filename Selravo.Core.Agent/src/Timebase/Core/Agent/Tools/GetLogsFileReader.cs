using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Serilog.Events;

namespace Selravo.Core.Agent.Tools;

/// <summary>
/// Reads the flat-file sink's own output — the reader over what the writer writes.
/// The files are named <c>&lt;yyyyMMdd&gt;.txt</c>, plus <c>&lt;yyyyMMdd&gt;_&lt;sequence&gt;.txt</c>
/// for further files of the same day. The 8-digit yyyyMMdd prefix orders
/// lexically by date, and the optional sequence is a real number, so an ordinal
/// ascending sort puts oldest first and a plain int parse orders within a day.
/// </summary>
/// <remarks>
/// Seeks: the file is sorted by timestamp, so a binary search over sampled lines
/// finds the start of the window without reading everything before it.
/// </remarks>
internal sealed partial class GetLogsFileReader
{
    /// <summary>seek only when more than this many bytes separate the bounds —
    /// below it the linear scan is as cheap and the sampling not worth the code</summary>
    private const long SeekGranularity = 0x10000;

    /// <summary>cap on forward scanning for the next complete line when sampling at
    /// a random offset</summary>
    private const int ProbeLineBudget = 2000;

    /// <summary>cap on one event's accumulated continuation lines; a million-line
    /// stack trace keeps its head and type rather than allocating unboundedly</summary>
    private const int MaxExceptionChars = 100_000;

    private readonly string _logsPath;

    /// <summary>opens a file for reading without write access and without blocking
    /// the writer that is appending it</summary>
    private readonly Func<string, Stream> _open;

    public GetLogsFileReader(string logsPath, Func<string, Stream>? open = null) =>
        (_logsPath, _open) = (logsPath, open ?? OpenShared);

    private static Stream OpenShared(string path) =>
        new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    /// <summary>
    /// Reads events within [from, to], capped at the last <paramref name="limit"/>.
    /// MatchCount is the cardinality of the window, not of the returned slice, so a
    /// caller can tell "500 of 12,331" from "500 of 500". Unreadable files are
    /// reported in Problems rather than thrown.
    /// </summary>
    public LogFileResult Read(
        DateTimeOffset from,
        DateTimeOffset? to,
        int limit,
        LogEventLevel? minimumLevel,
        string? instanceId
    )
    {
        var problems = new List<string>();
        var all = ListFiles(problems);
        // a file's first timestamp is the lower bound for ITS events; reading it once
        // here lets every later window check be a comparison, not a file open
        var dated = new List<(string Name, string Path, DateTimeOffset First)>();
        foreach (var f in all)
        {
            var first = FirstTimestamp(f.Path, problems);
            if (first is not null)
                dated.Add((f.Name, f.Path, first.Value));
        }
        if (dated.Count == 0)
            return new(
                [],
                [],
                0,
                null,
                problems
            );

        var read = new List<string>();
        var ring = new Queue<GetLogsLine>();
        long matched = 0;
        var wanted = instanceId?.Trim();

        for (var i = 0; i < dated.Count; i++)
        {
            if (to is { } upper && dated[i].First > upper)
                break; // files are date-named; the first one wholly after the window ends the walk
            if (i + 1 < dated.Count && dated[i + 1].First <= from)
                continue; // every event ends before it begins — not opened at all
            read.Add(dated[i].Name);
            try
            {
                using var stream = _open(dated[i].Path);
                if (Scan(stream, from, to, limit, minimumLevel, wanted, ring, ref matched))
                    break; // this file's last event is past the window — so is every later file's
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                problems.Add($"{dated[i].Name} could not be read ({ex.GetType().Name}: {ex.Message}).");
            }
        }

        return new(
            read,
            [.. ring],
            matched,
            dated[0].First,
            problems
        );
    }

    /// <summary>
    /// ONE sweep over one file, counting and retaining both, so the read cost does
    /// not depend on how many events matched. Returns true when the window is
    /// already past, which ends the files walk: a later file starts after this one's
    /// last event.
    /// </summary>
    private static bool Scan(
        Stream stream,
        DateTimeOffset from,
        DateTimeOffset? to,
        int limit,
        LogEventLevel? minimumLevel,
        string? instanceId,
        Queue<GetLogsLine> ring,
        ref long matched
    )
    {
        var seek = SeekNear(stream, from);
        stream.Position = seek;
        using var reader = new StreamReader(stream, Encoding.UTF8, false, 16 * 1024, leaveOpen: true);
        if (seek > 0)
            reader.ReadLine(); // the seek landed mid-line; the search guarantees no timestamped line starts before `from`

        // an exception line carries no timestamp; it belongs to the event whose own
        // line preceded it, so that line is held until the next one is seen
        GetLogsLine? pending = null;
        StringBuilder? continuation = null;
        var count = 0L;

        // folds the held event into the count, ring, or nothing, after its
        // continuation lines arrived, so its stack trace is kept with it.
        // Continuation capped — a million-line stack trace must not be retained whole.
        void OfferPending()
        {
            if (pending is null)
                return;
            var e = continuation is { Length: > 0 }
                ? pending with { Exception = continuation.ToString() }
                : pending;
            pending = null;
            continuation = null;
            if (e.Timestamp < from || (to is { } t && e.Timestamp > t))
                return;
            if (minimumLevel is { } lvl && e.Level < lvl)
                return;
            if (!string.IsNullOrEmpty(instanceId) && !GetLogsToolProvider.MatchesInstance(e, instanceId))
                return;
            count++;
            ring.Enqueue(e);
            if (ring.Count > limit)
                ring.Dequeue();
        }

        var ended = false;
        while (reader.ReadLine() is { } line)
        {
            if (TryParse(line, out var e))
            {
                OfferPending();
                // timestamps rise through the file, so the first one past `to` is the
                // last one this day can contribute
                if (to is { } t2 && e.Timestamp > t2)
                {
                    ended = true;
                    break;
                }
                pending = e;
            }
            else if (pending is not null)
            {
                continuation ??= new StringBuilder();
                if (continuation.Length < MaxExceptionChars)
                {
                    if (continuation.Length > 0)
                        continuation.Append('\n');
                    continuation.Append(line);
                }
            }
            // else: a continuation line whose event the seek skipped — skip it too
        }
        OfferPending();
        matched += count;
        return ended;
    }

    /// <summary>
    /// Positions just before a <= from (every event AT `from` survives), accurate to
    /// ~64 KiB: bisect a byte offset down to SeekGranularity, then take the first
    /// timestamped line at or after it. The sweep itself is sequential, so disk
    /// readahead makes it the cheap part.
    /// </summary>
    private static long SeekNear(Stream stream, DateTimeOffset from)
    {
        long lo = 0,
            hi = stream.Length;
        while (hi - lo > SeekGranularity)
        {
            var mid = lo + (hi - lo) / 2;
            stream.Position = mid;
            using var r = new StreamReader(stream, Encoding.UTF8, false, 4096, leaveOpen: true);
            r.ReadLine(); // discard the partial line the seek landed in
            DateTimeOffset? first = null;
            for (var i = 0; i < ProbeLineBudget; i++)
            {
                if (r.ReadLine() is not { } line)
                    break;
                if (TryParse(line, out var e))
                {
                    first = e.Timestamp;
                    break;
                }
            }
            if (first is { } ts && ts < from)
                lo = mid;
            else
                hi = mid;
        }
        return lo;
    }

    /// <summary>
    /// yyyyMMdd, optional numeric sequence for a further file of the same day, .txt.
    /// </summary>
    [GeneratedRegex(@"^(\d{8})(?:_(\d+))?\.txt$")]
    private static partial Regex FileName();

    /// <summary>the logs folder's files, oldest first; a missing folder is "no logs
    /// yet", absence rather than a fault</summary>
    private List<(string Name, string Path)> ListFiles(List<string> problems)
    {
        try
        {
            if (!Directory.Exists(_logsPath))
                return [];
            return
            [
                .. Directory
                    .EnumerateFiles(_logsPath, "*.txt")
                    .Select(p => (Path: p, Match: FileName().Match(Path.GetFileName(p))))
                    .Where(x => x.Match.Success)
                    .OrderBy(x => x.Match.Groups[1].Value, StringComparer.Ordinal)
                    .ThenBy(x =>
                        x.Match.Groups[2].Success
                            ? int.Parse(x.Match.Groups[2].Value, CultureInfo.InvariantCulture)
                            : 0
                    )
                    .Select(x => (Name: Path.GetFileName(x.Path), x.Path)),
            ];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            problems.Add($"The log folder could not be listed ({ex.GetType().Name}: {ex.Message}).");
            return [];
        }
    }

    /// <summary>
    /// The first timestamped line of a file, within a bounded probe: past the budget
    /// the file is treated as having no dated range, which for bound-filtering purposes
    /// means it cannot be shown to need opening.
    /// </summary>
    private DateTimeOffset? FirstTimestamp(string path, List<string> problems)
    {
        try
        {
            using var stream = _open(path);
            using var reader = new StreamReader(stream, Encoding.UTF8, false, 4096, leaveOpen: true);
            for (var i = 0; i < ProbeLineBudget; i++)
            {
                if (reader.ReadLine() is not { } line)
                    return null;
                if (TryParse(line, out var e))
                    return e.Timestamp;
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            problems.Add($"{Path.GetFileName(path)} could not be read ({ex.GetType().Name}: {ex.Message}).");
            return null;
        }
    }

    /// <summary>
    /// Parses one sink line, or returns false for a continuation line (exception text
    /// carries no timestamp). Positions and widths must agree with the writer's format
    /// string field for field: 30 timestamp + space + bracketed 3-char level precede
    /// the message.
    /// </summary>
    internal static bool TryParse(string line, out GetLogsLine parsed)
    {
        parsed = null!;
        if (line.Length < 36 || line[30] != ' ' || line[31] != '[' || line[35] != ']')
            return false;
        if (
            !DateTimeOffset.TryParseExact(
                line.AsSpan(0, 30),
                "yyyy-MM-dd HH:mm:ss.fff zzz",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var timestamp
            )
        )
            return false;
        var level = line.AsSpan(32, 3) switch
        {
            var s when s.SequenceEqual("VRB") => LogEventLevel.Verbose,
            var s when s.SequenceEqual("DBG") => LogEventLevel.Debug,
            var s when s.SequenceEqual("INF") => LogEventLevel.Information,
            var s when s.SequenceEqual("WRN") => LogEventLevel.Warning,
            var s when s.SequenceEqual("ERR") => LogEventLevel.Error,
            var s when s.SequenceEqual("FTL") => LogEventLevel.Fatal,
            _ => (LogEventLevel?)null,
        };
        if (level is null)
            return false;
        // the rest is the message, after one separating space when present
        var rest = line.Length > 36 && line[36] == ' ' ? line[37..] : line[36..];
        // Source surfaces as empty.
        parsed = new GetLogsLine(timestamp, level.Value, Source: "", rest, null);
        return true;
    }
}
/// <param name="Problems">Per-source defects, one line each. The failure policy —
/// isolate, report, continue — needs somewhere to put the report.</param>
internal sealed record LogFileResult(
    IReadOnlyList<string> FilesRead,
    IReadOnlyList<GetLogsLine> Events,
    long MatchCount,
    DateTimeOffset? OldestAvailable,
    IReadOnlyList<string> Problems
);
internal sealed record GetLogsLine(
    DateTimeOffset Timestamp,
    LogEventLevel Level,
    string Source,
    string Message,
    string? Exception
);
