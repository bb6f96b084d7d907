using System.Text.RegularExpressions;

namespace Selravo.Starter.Application.Logs;

/// <summary>
/// Parses a selravo-style service log line of the form:
/// <c>HH:mm:ss.SSS: LVL: SourceContext: message</c>
/// Falls back to LVL=INF (or ERR for error output) + full-line message when the pattern
/// doesn't match, so non-selravo service output still produces clean entries.
/// </summary>
internal static partial class LogLineParser
{
    /// <summary>
    /// Example: "12:04:05.123: inf: Api.Host: started" yields level INF, source Api.Host, message
    /// started; the source cannot contain a colon.
    /// </summary>
    [GeneratedRegex(@"^(?<ts>\d{2}:\d{2}:\d{2}\.\d{3}):\s+(?<lvl>[A-Za-z]{3}):\s+(?<src>[^:]+):\s+(?<msg>.*)$", RegexOptions.Compiled)]
    private static partial Regex LogLine();

    /// <summary>
    /// Never returns null; unmatched lines keep the whole text as the message with no source
    /// context.
    /// </summary>
    public static ParsedServiceLine Parse(string line, string serviceId, string stackId, string stackName, string serviceName, bool isError)
    {
        var m = LogLine().Match(line);
        if (m.Success)
            return new ParsedServiceLine(m.Groups["lvl"].Value.ToUpperInvariant(), m.Groups["src"].Value, m.Groups["msg"].Value, serviceId, serviceName, stackId, stackName);

        return new ParsedServiceLine(isError ? "ERR" : "INF", null, line, serviceId, serviceName, stackId, stackName);
    }
}

internal sealed record ParsedServiceLine(string Level, string? SourceContext, string Message, string ServiceId, string ServiceName, string StackId, string StackName);
