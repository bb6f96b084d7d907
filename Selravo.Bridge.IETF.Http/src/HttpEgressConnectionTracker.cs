using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.IETF.Http;

/// <summary>
/// Tracks whether this plugin's egress can reach the sender's endpoint. It is
/// the one result a plugin publishes about itself, and the journal column reads
/// it as the owner's report.
///
/// <para>
/// A request that receives a successful answer records the endpoint as reached;
/// a failed request records what the failure says about the endpoint. A request
/// cancelled because the pump is stopping records nothing.
/// </para>
/// </summary>
internal sealed class HttpEgressConnectionTracker
{
    private readonly IPluginConnectionReporter _reporter;

    // Null until the egress has observed something. Volatile because the
    // request pump writes it while a connection probe reads it.
    private volatile PluginConnectionResult? _last;

    /// <summary>
    /// Without a reporter, results are still kept for Current but are not published anywhere.
    /// </summary>
    public HttpEgressConnectionTracker(IPluginConnectionReporter? reporter = null)
        => _reporter = reporter ?? NullPluginConnectionReporter.Instance;

    /// <summary>The latest recorded answer, or <c>NoResult</c> if nothing has been recorded yet.</summary>
    public PluginConnectionResult Current => _last ?? PluginConnectionResult.NoResult;

    public void Reached()
        => Record(PluginConnectionResult.Connected);

    public void Failed(Exception exception, string? baseUrl)
    {
        // An aborted request is the message pump stopping, not a reading that
        // failed, and the journal would otherwise say the endpoint fell over at
        // every shutdown. A timeout arrives as an OperationCanceledException too, with a
        // TimeoutException inside, but is one of the endpoint's transport failures and is recorded.
        if (exception is OperationCanceledException && exception.InnerException is not TimeoutException)
        {
            // Nothing is recorded, so Current keeps showing the last real reading across a
            // shutdown.
            return;
        }

        Record(Classify(exception, baseUrl));
    }

    // Published, not just remembered: Current is what a later Test connection
    // asks about, and the reporter hands the result on to the journal.
    private void Record(PluginConnectionResult result)
    {
        // _last is written before the report, so anything reading Current once the report is made
        // sees this result.
        _last = result;
        _reporter.Report(result);
    }

    /// <summary>
    /// The branch order matters. HttpEgressStatusException is itself an InvalidOperationException,
    /// so it must be tested before the setup-failure branch, or every non-success answer would read
    /// as a local setup failure.
    /// </summary>
    internal static PluginConnectionResult Classify(Exception exception, string? baseUrl)
    {
        // A non-success answer: the status says whose problem it is.
        if (exception is HttpEgressStatusException status)
        {
            // Worked mapping. From the token endpoint, 401 gives Refused, while 408, 429, 503 or
            // 302 give Unreachable. From the endpoint, 401 or 403 gives Refused, 408, 429 or any
            // 5xx gives Unreachable, and 400 or 404 gives Connected.
            int code = (int)status.StatusCode;

            if (status.TokenRequest)
            {
                // A client error from the token endpoint, other than a timeout
                // or throttling, is a rejection of the client credentials.
                bool tokenClientRejected = code is >= 400 and < 500
                    && code != (int)HttpStatusCode.RequestTimeout
                    && code != (int)HttpStatusCode.TooManyRequests;

                return tokenClientRejected
                    ? PluginConnectionResult.Refused(
                        $"The token endpoint refused the OAuth2 client credentials ({code}): "
                            + PluginFailure.Clean(status.Message))
                    : PluginConnectionResult.Unreachable(
                        $"The token endpoint is not answering ({code}): " + PluginFailure.Clean(status.Message));
            }

            if (status.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                return PluginConnectionResult.Refused(
                    $"{baseUrl} refused the credentials ({code}): " + PluginFailure.Clean(status.Message));
            }

            if (code >= 500 || status.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests)
            {
                return PluginConnectionResult.Unreachable(
                    $"{baseUrl} is not accepting requests ({code}): " + PluginFailure.Clean(status.Message));
            }

            // Any other answer still shows the endpoint was reached, so indicate
            // "reached" rather than misinferring the endpoint is down.
            return PluginConnectionResult.Connected;
        }

        // Tried before the timeout and transport branches, so a rejected handshake is reported as
        // Refused rather than Unreachable.
        if (TlsRejection.Find(exception) is { } tls)
        {
            return PluginConnectionResult.Refused(
                $"The TLS handshake with {baseUrl} was rejected: " + TlsRejection.Describe(exception, tls));
        }

        // If a timeout reaches us as a TaskCanceledException, say the endpoint
        // did not answer rather than echoing the framework's text.
        if (exception is TaskCanceledException or TimeoutException)
        {
            // Timeouts of either type read as Unreachable with the same text.
            return PluginConnectionResult.Unreachable($"{baseUrl} did not answer in time.");
        }

        if (exception is System.Net.Http.HttpRequestException)
        {
            return PluginConnectionResult.Unreachable(
                $"Cannot reach {baseUrl}: " + PluginFailure.Describe(exception));
        }

        // A failure to build the connection locally, such as a certificate that
        // does not load.
        if (exception is InvalidOperationException or IOException or CryptographicException)
        {
            // Reached only by exceptions that are not status answers, since those returned above.
            return PluginConnectionResult.Refused(
                $"The connection to {baseUrl} cannot be set up: " + PluginFailure.Describe(exception));
        }

        // Anything unrecognised is treated as the endpoint not being reachable.
        return PluginConnectionResult.Unreachable(
            $"Cannot reach {baseUrl}: " + PluginFailure.Describe(exception));
    }
}
