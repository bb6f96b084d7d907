/*
 * Turns a Serilog LogEvent into a SelravoLogEntry: a UTC timestamp, a three-letter level code, the
 * SourceContext text, the rendered message, and the string values of the selected identity
 * properties.
 */
using Serilog.Events;

namespace Selravo.Core.Logging.Streaming;

public static class SelravoLogEntryMapper
{
    /// <summary>
    /// With no keys, Properties is always null.
    /// </summary>
    public static SelravoLogEntry From(LogEvent logEvent)
        => From(logEvent, Array.Empty<string>());

    public static SelravoLogEntry From(
        LogEvent logEvent,
        IReadOnlyCollection<string> identityKeys)
        => new(
            logEvent.Timestamp.UtcDateTime,
            NormalizeLevel(logEvent.Level),
            ReadSourceContext(logEvent),
            logEvent.RenderMessage(),
            ReadIdentityProperties(logEvent, identityKeys));

    /// <summary>
    /// Any unlisted enum value falls back to "INF".
    /// </summary>
    private static string NormalizeLevel(LogEventLevel level)
        => level switch
        {
            LogEventLevel.Verbose => "VRB",
            LogEventLevel.Debug => "DBG",
            LogEventLevel.Information => "INF",
            LogEventLevel.Warning => "WRN",
            LogEventLevel.Error => "ERR",
            LogEventLevel.Fatal => "FTL",
            _ => "INF",
        };

    private static string? ReadSourceContext(LogEvent logEvent)
    {
        if (!logEvent.Properties.TryGetValue("SourceContext", out var value))
        {
            return null;
        }

        if (value is ScalarValue scalar && scalar.Value is string s)
        {
            return s;
        }

        // Other value kinds use their rendered text with all leading and trailing quote characters
        // removed.
        return value.ToString().Trim('"');
    }

    private static IReadOnlyDictionary<string, string>? ReadIdentityProperties(
        LogEvent logEvent,
        IReadOnlyCollection<string> identityKeys)
    {
        if (identityKeys.Count == 0)
        {
            return null;
        }

        Dictionary<string, string>? result = null;

        foreach (var propertyName in identityKeys)
        {
            if (!logEvent.Properties.TryGetValue(propertyName, out var value))
            {
                continue;
            }

            // Only string scalars are copied; numbers, structures and sequences are skipped.
            if (value is not ScalarValue scalar || scalar.Value is not string str)
            {
                continue;
            }

            // The dictionary is created lazily, so when nothing matches the result is null rather
            // than an empty dictionary.
            result ??= new Dictionary<string, string>();
            // Only the first character is lowercased, so "UserId" becomes "userId". Keys that map
            // to the same name overwrite one another, and the later key wins.
            result[char.ToLowerInvariant(propertyName[0]) + propertyName[1..]] = str;
        }

        return result;
    }
}
