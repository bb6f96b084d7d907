using Microsoft.AspNetCore.Http;

namespace Selravo.Core.API.Auth;

/// <summary>
/// The signals modern browsers send to say <i>why</i> the browser asked for this URL, so a
/// redirect owed to a person is not given to a script or a poll.
/// </summary>
public static class SelravoRequestPurpose
{
    public const string SecFetchModeHeader = "Sec-Fetch-Mode";

    public const string NavigateMode = "navigate";

    /// <summary>
    /// <b>True only when the request, per its own stated purpose, names a page the person holding the
    /// browser asked to see.</b> <c>Sec-Fetch-Mode</c> is the primary signal: the browser stamps every top-level
    /// navigation <c>navigate</c> and every <c>fetch()</c>, <c>XMLHttpRequest</c>, script or asset request with
    /// something else. When the header is present, the answer comes from it without consulting <c>Accept</c>.
    ///
    /// <c>Accept</c> is the fallback for the clients that carry no <c>Sec-Fetch-Mode</c> at all.
    /// </summary>
    public static bool IsNavigation(HttpRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A present but blank header counts as absent and falls back to Accept.
        if (request.Headers.TryGetValue(SecFetchModeHeader, out var mode)
            && !string.IsNullOrWhiteSpace(mode.ToString()))
        {
            // Only `navigate` answers yes.

            return string.Equals(mode.ToString().Trim(), NavigateMode, StringComparison.OrdinalIgnoreCase);
        }

        // No navigation-mode header: redirect only a client that asked for HTML.

        var acceptedHtml = false;
        // Each Accept value is matched as text, so "text/html;q=0.9" or a list containing it
        // counts. A request with no Accept is not a navigation.
        foreach (var accept in request.Headers.Accept)
        {
            if (string.IsNullOrWhiteSpace(accept))
            {
                continue;
            }

            // Set but never read; the result depends only on the text/html match.
            acceptedHtml = true;
            if (accept.Contains("text/html", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
