/*
 * Runs a small Kestrel web server that accepts Telegraf's InfluxDB writes, parses the line
 * protocol and raises one DataBuffered event per field. StartAsync must run first; its listener
 * sends every request to HandleAsync, which answers /ping, checks the bearer token and passes
 * /write or /api/v2/write bodies to Write. Write parses each line with TryParseLine, which uses
 * ReadToken and TryReadFieldValue, and converts the timestamp with TryConvertTimestamp. Buffer
 * then builds the tag name and raises the events. _announcedTags is shared by all requests and
 * persists until the plugin is disposed, so a tag's metadata is announced again only when it
 * changes.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

using Selravo.Collector.Abstractions;
using Selravo.Historian.Shared;

namespace Selravo.Collector.Telegraf;

/// <summary>
/// Receives InfluxDB line protocol from Telegraf (its <c>influxdb</c> and <c>influxdb_v2</c>
/// outputs) on a small web server and buffers every field as a tag value.
/// A line <c>cpu,host=server01,cpu=cpu0 usage_idle=98.2 1700000000000000000</c> gives the tag
/// <c>server01.cpu0.cpu.usage_idle</c>: the tag values (host first), then the measurement, then
/// the field key. The line's tags become the tag's fields (metadata).
/// </summary>
public sealed class Plugin : CollectorPlugin
{
    private const string Component = "Telegraf plugin";
    private const string TagnameDelimiter = ".";
    private const string HostTag = "host";
    private const string MeasurementField = "measurement";

    private readonly ILogger _logger;
    private readonly Settings _settings;
    /// <summary>
    /// Null when the Filter setting is blank. Otherwise the pattern is compiled once here, so an
    /// invalid pattern makes the constructor throw.
    /// </summary>
    private readonly Regex? _filter;

    // Tag name to the metadata last announced for it, so TagsBuffered is raised for a tag only
    // when it is first seen or its metadata changes.
    private readonly ConcurrentDictionary<string, string> _announcedTags = new();

    /// <summary>
    /// Set only after the listener has started, and cleared by DisposeAsync before it stops the
    /// listener.
    /// </summary>
    private WebApplication? _app;

    public Plugin(ILogger logger, Settings settings, string dataPath)
        : base(logger, settings, dataPath)
    {
        _logger = logger;
        _settings = settings;
        _filter = string.IsNullOrWhiteSpace(settings.Filter) ? null : new Regex(settings.Filter, RegexOptions.Compiled);
    }

    public override event EventHandler<DataBufferedEventArgs>? DataBuffered;

    public override event EventHandler<TagsCreatedEventArgs>? TagsBuffered;

    /// <summary>
    /// A listener has no connection of its own to lose, so this is never raised.
    /// </summary>
    public override event EventHandler<EventArgs>? Disconnected { add { } remove { } }

    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        // Without a port, nothing is started and _app stays null, so a later DisposeAsync does
        // nothing.
        if (_settings.Port is not { } port)
        {
            _logger.LogCritical("{Component} '{Setting}' is not configured", Component, nameof(_settings.Port));
            return;
        }

        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        builder.WebHost.UseKestrelCore();
        builder.WebHost.ConfigureKestrel(options =>
        {
            // Blank listens on all interfaces; a name other than localhost is resolved once here.
            var bind = _settings.BindAddress?.Trim();
            if (string.IsNullOrEmpty(bind))
            {
                options.ListenAnyIP(port);
            }
            else if (bind.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            {
                options.ListenLocalhost(port);
            }
            else
            {
                // An IP literal is used as written; any other name is resolved through DNS, and
                // only the first address it returns is bound.
                var address = IPAddress.TryParse(bind, out var parsed) ? parsed : Dns.GetHostAddresses(bind)[0];
                options.Listen(address, port);
            }
        });

        var app = builder.Build();
        // This is the only handler, so routing happens by path inside HandleAsync.
        app.Run(HandleAsync);

        await app.StartAsync(cancellationToken);
        // Assigned after a successful start, so a start that throws leaves nothing for
        // DisposeAsync to stop.
        _app = app;

        _logger.LogInformation("{Component} listening on {Address}:{Port}", Component,
            string.IsNullOrWhiteSpace(_settings.BindAddress) ? "*" : _settings.BindAddress, port);
    }

    public override async ValueTask DisposeAsync()
    {
        var app = _app;
        // Clearing the field before stopping makes a second DisposeAsync call return at once.
        _app = null;
        if (app == null)
        {
            return;
        }

        try
        {
            await app.StopAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Component} failed to stop the listener: {Exception}", Component, ex.Message);
        }

        // Runs even when StopAsync threw, because that exception is caught and logged above.
        await app.DisposeAsync();
        _logger.LogInformation("{Component} stopped", Component);
    }

    private async Task HandleAsync(HttpContext context)
    {
        var request = context.Request;
        // Trailing slashes are trimmed, so "/write/" is routed like "/write".
        var path = request.Path.Value?.TrimEnd('/') ?? string.Empty;

        // Telegraf checks the server with /ping, which (as in InfluxDB) needs no token.
        if (path.Equals("/ping", StringComparison.OrdinalIgnoreCase)
            && (HttpMethods.IsGet(request.Method) || HttpMethods.IsHead(request.Method)))
        {
            context.Response.StatusCode = StatusCodes.Status204NoContent;
            return;
        }

        if (!IsAuthorized(request))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsJsonAsync(new { error = "unauthorized access" });
            return;
        }

        // The 404 check comes after authorization, so a caller without a valid token gets 401 even
        // for an unknown path.
        if (!HttpMethods.IsPost(request.Method)
            || !(path.Equals("/write", StringComparison.OrdinalIgnoreCase) || path.Equals("/api/v2/write", StringComparison.OrdinalIgnoreCase)))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        string body;
        // Any Content-Encoding header that contains "gzip" is decompressed while it is read; other
        // encodings are read as plain UTF-8.
        var input = request.Headers.ContentEncoding.ToString().Contains("gzip", StringComparison.OrdinalIgnoreCase)
            ? new GZipStream(request.Body, CompressionMode.Decompress)
            : request.Body;
        using (var reader = new StreamReader(input, Encoding.UTF8))
        {
            body = await reader.ReadToEndAsync(context.RequestAborted);
        }

        // A missing precision query arrives as an empty string, which TryConvertTimestamp treats
        // as nanoseconds. receivedUtc is taken once, so every untimed line in one body gets the
        // same timestamp.
        var error = Write(body, request.Query["precision"].ToString(), DateTime.UtcNow);
        // Lines that parsed were already buffered by Write, so a 400 response can still mean a
        // partial write.
        if (error != null)
        {
            _logger.LogWarning("{Component} rejected line protocol: {Error}", Component, error);
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            await context.Response.WriteAsJsonAsync(new { error });
            return;
        }

        context.Response.StatusCode = StatusCodes.Status204NoContent;
    }

    private bool IsAuthorized(HttpRequest request)
    {
        // With no token configured, every request is accepted.
        if (string.IsNullOrEmpty(_settings.AccessToken))
        {
            return true;
        }

        const string scheme = "Bearer ";
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // FixedTimeEquals returns false when the lengths differ. Otherwise its running time does
        // not depend on where the bytes first differ.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(header[scheme.Length..].Trim()),
            Encoding.UTF8.GetBytes(_settings.AccessToken));
    }

    /// <summary>
    /// Buffers every line of a write request. Lines that do not parse are skipped; the first
    /// failure is returned (as InfluxDB reports a partial write), or null when all lines were taken.
    /// </summary>
    internal string? Write(string body, string? precision, DateTime receivedUtc)
    {
        string? firstError = null;
        // Counts every raw line, including blank and comment lines, so the number in an error
        // matches the line's position in the body.
        var lineNumber = 0;

        foreach (var rawLine in body.Split('\n'))
        {
            lineNumber++;
            // Removes the carriage return of CRLF bodies before parsing.
            var line = rawLine.TrimEnd('\r');
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#'))
            {
                continue;
            }

            if (!TryParseLine(line, out var point, out var error))
            {
                // ??= keeps only the first failure, but parsing continues so later valid lines are
                // still buffered.
                firstError ??= $"unable to parse line {lineNumber}: {error}";
                continue;
            }

            DateTime timestamp;
            if (point.Timestamp is { } raw)
            {
                if (!TryConvertTimestamp(raw, precision, out timestamp))
                {
                    firstError ??= $"unable to parse line {lineNumber}: invalid timestamp precision '{precision}'";
                    continue;
                }
            }
            else
            {
                timestamp = receivedUtc;
            }

            Buffer(point, timestamp);
        }

        return firstError;
    }

    private void Buffer(LinePoint point, DateTime timestamp)
    {
        // Keys are case-insensitive, so tag keys that differ only in case collapse into one entry,
        // and the later one wins.
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in point.Tags)
        {
            fields[key] = value;
        }

        if (_settings.UseMeasurementAsField)
        {
            // Overwrites any line tag whose key is "measurement" in any case.
            fields[MeasurementField] = point.Measurement;
        }

        // Built once per line, because every field of the line shares the same prefix.
        var prefix = BuildTagnamePrefix(point);

        foreach (var (fieldKey, value) in point.Fields)
        {
            var tagname = prefix + fieldKey;

            // A filter match excludes the tag; it does not select it.
            if (_filter != null && _filter.IsMatch(tagname))
            {
                _logger.LogTrace("{Component} {Tag} excluded by filter", Component, tagname);
                continue;
            }

            // The parser yields double, bool or string values, so DataType is one of those three
            // full type names.
            var dataType = (value?.GetType() ?? typeof(string)).FullName!;
            // Example: a double field on a line with host=server01 and cpu=cpu0 gives
            // "System.Double|cpu=cpu0,host=server01". A change in value type or in any tag value
            // produces a different signature.
            var signature = dataType + "|" + string.Join(",", fields.OrderBy(f => f.Key, StringComparer.OrdinalIgnoreCase).Select(f => $"{f.Key}={f.Value}"));
            if (!_announcedTags.TryGetValue(tagname, out var known) || known != signature)
            {
                _announcedTags[tagname] = signature;
                var tag = new Tag
                {
                    Name = tagname,
                    Fields = new Dictionary<string, string>(fields, StringComparer.OrdinalIgnoreCase),
                    DataType = dataType
                };
                // Raised before DataBuffered for the same field, so a subscriber learns a tag's
                // metadata before its first value.
                TagsBuffered?.Invoke(this, new TagsCreatedEventArgs([tag]));
            }

            var tvq = new TVQ
            {
                Timestamp = timestamp,
                Value = value,
                Quality = 192
            };

            DataBuffered?.Invoke(this, new DataBufferedEventArgs(tagname, [tvq]));
        }
    }

    /// <summary>
    /// The tag values (the host tag first, the rest in line order), then the measurement, each
    /// followed by the delimiter.
    /// </summary>
    internal static string BuildTagnamePrefix(LinePoint point)
    {
        var builder = new StringBuilder();
        // Only values go into the name; keys are dropped. For the line cpu,host=server01,cpu=cpu0
        // the prefix is "server01.cpu0.cpu.". The values are not escaped, so a value containing
        // "." adds extra segments to the name.
        foreach (var (key, value) in point.Tags.Where(t => t.Key == HostTag).Concat(point.Tags.Where(t => t.Key != HostTag)))
        {
            builder.Append(value).Append(TagnameDelimiter);
        }

        builder.Append(point.Measurement).Append(TagnameDelimiter);
        return builder.ToString();
    }

    internal static bool TryConvertTimestamp(long raw, string? precision, out DateTime timestamp)
    {
        // One DateTime tick is 100 ns. So 1700000000000000000 ns / 100 gives 17000000000000000
        // ticks after the Unix epoch, and 1700000000000 ms * 10000 gives the same result.
        // Precision names are case-sensitive, and any unknown name returns false.
        long? ticks = (string.IsNullOrEmpty(precision) ? "ns" : precision) switch
        {
            "n" or "ns" => raw / 100,
            "u" or "us" => raw * 10,
            "ms" => raw * TimeSpan.TicksPerMillisecond,
            "s" => raw * TimeSpan.TicksPerSecond,
            "m" => raw * TimeSpan.TicksPerMinute,
            "h" => raw * TimeSpan.TicksPerHour,
            _ => null
        };

        timestamp = ticks is { } t ? DateTime.UnixEpoch.AddTicks(t) : default;
        return ticks != null;
    }

    /// <summary>One parsed line: measurement, tag set, field set and the raw timestamp.</summary>
    internal sealed record LinePoint(
        string Measurement,
        List<KeyValuePair<string, string>> Tags,
        List<KeyValuePair<string, object?>> Fields,
        long? Timestamp);

    /// <summary>
    /// Parses one line of InfluxDB line protocol:
    /// <c>measurement[,tag=value...] field=value[,field=value...] [timestamp]</c>.
    /// Integers (<c>1i</c>) and unsigned integers (<c>1u</c>) become doubles, booleans bools and
    /// quoted values strings.
    /// </summary>
    internal static bool TryParseLine(string line, out LinePoint point, out string? error)
    {
        // Callers must not use point when the method returns false.
        point = null!;
        var i = 0;

        // The measurement ends at the first unescaped comma or space; "\," and "\ " stay in the
        // name.
        var measurement = ReadToken(line, ref i, ", ", ", ");
        if (measurement.Length == 0)
        {
            error = "missing measurement";
            return false;
        }

        var tags = new List<KeyValuePair<string, string>>();
        while (i < line.Length && line[i] == ',')
        {
            i++;
            // A tag key ends at a comma, "=" or space, and the next character must be "=" for the
            // tag to be valid.
            var key = ReadToken(line, ref i, ",= ", ",= ");
            if (i >= line.Length || line[i] != '=' || key.Length == 0)
            {
                error = "missing tag value";
                return false;
            }

            i++;
            // A tag value ends at a comma or space only, so an unescaped "=" inside it is kept.
            var value = ReadToken(line, ref i, ", ", ",= ");
            if (value.Length == 0)
            {
                error = "missing tag value";
                return false;
            }

            tags.Add(new(key, value));
        }

        // The tag set must be followed by a space. This also rejects a line that has no field set.
        if (i >= line.Length || line[i] != ' ')
        {
            error = "missing fields";
            return false;
        }

        while (i < line.Length && line[i] == ' ') i++;

        var fields = new List<KeyValuePair<string, object?>>();
        while (true)
        {
            // Field keys use the same stops and escapes as tag keys.
            var key = ReadToken(line, ref i, ",= ", ",= ");
            if (i >= line.Length || line[i] != '=' || key.Length == 0)
            {
                error = "missing field value";
                return false;
            }

            i++;
            if (!TryReadFieldValue(line, ref i, out var value, out error))
            {
                return false;
            }

            fields.Add(new(key, value));

            // A comma means another field follows; a space or the end of the line ends the field
            // set.
            if (i < line.Length && line[i] == ',')
            {
                i++;
                continue;
            }

            break;
        }

        while (i < line.Length && line[i] == ' ') i++;

        long? timestamp = null;
        if (i < line.Length)
        {
            // Trailing spaces are allowed, and a leading sign is accepted. Any other character
            // after the fields fails as a bad timestamp.
            if (!long.TryParse(line.AsSpan(i).TrimEnd(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var ts))
            {
                error = "bad timestamp";
                return false;
            }

            timestamp = ts;
        }

        point = new LinePoint(measurement, tags, fields, timestamp);
        error = null;
        return true;
    }

    /// <summary>
    /// Reads up to the first unescaped stop character. A backslash before one of the escapable
    /// characters (or a backslash) yields that character; any other backslash is kept.
    /// </summary>
    private static string ReadToken(string line, ref int i, string stops, string escapable)
    {
        var builder = new StringBuilder();
        while (i < line.Length)
        {
            var c = line[i];
            // Only escapable characters and backslash are unescaped. A backslash before anything
            // else, or at the end of the line, is kept as written.
            if (c == '\\' && i + 1 < line.Length && (escapable.Contains(line[i + 1]) || line[i + 1] == '\\'))
            {
                builder.Append(line[i + 1]);
                i += 2;
                continue;
            }

            if (stops.Contains(c))
            {
                break;
            }

            builder.Append(c);
            i++;
        }

        return builder.ToString();
    }

    private static bool TryReadFieldValue(string line, ref int i, out object? value, out string? error)
    {
        value = null;

        // A quoted value may contain commas and spaces; inside it only \" and \\ are unescaped.
        if (i < line.Length && line[i] == '"')
        {
            i++;
            var builder = new StringBuilder();
            while (i < line.Length && line[i] != '"')
            {
                if (line[i] == '\\' && i + 1 < line.Length && (line[i + 1] == '"' || line[i + 1] == '\\'))
                {
                    i++;
                }

                builder.Append(line[i]);
                i++;
            }

            // The end of the line was reached before a closing quote.
            if (i >= line.Length)
            {
                error = "unterminated string field value";
                return false;
            }

            i++;
            value = builder.ToString();
            error = null;
            return true;
        }

        var start = i;
        while (i < line.Length && line[i] != ',' && line[i] != ' ') i++;
        // An unquoted value runs to the next comma or space and may be empty, in which case it
        // fails below.
        var raw = line[start..i];

        switch (raw)
        {
            // Only these exact spellings are booleans; for example, "tRue" falls through and fails
            // as a number.
            case "t" or "T" or "true" or "True" or "TRUE":
                value = true;
                break;
            case "f" or "F" or "false" or "False" or "FALSE":
                value = false;
                break;
            default:
                // "-5i" becomes -5.0. Integers larger than 2^53 in magnitude lose precision when
                // converted to double.
                if (raw.EndsWith('i') && long.TryParse(raw.AsSpan(0, raw.Length - 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var integer))
                {
                    value = (double)integer;
                }
                else if (raw.EndsWith('u') && ulong.TryParse(raw.AsSpan(0, raw.Length - 1), NumberStyles.None, CultureInfo.InvariantCulture, out var unsigned))
                {
                    value = (double)unsigned;
                }
                else if (raw.Length > 0 && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number))
                {
                    value = number;
                }
                else
                {
                    error = $"invalid field value '{raw}'";
                    return false;
                }
                break;
        }

        error = null;
        return true;
    }
}
