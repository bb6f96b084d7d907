using System.Net;
using System.Net.Http;

namespace Selravo.Core.Plugins.Abstractions;

/// <summary>
/// A connection attempt that did not succeed, judged from the exception that surfaced — the test
/// criterion it failed, the settings field to name, whether the refusal is definitive, and why.
/// </summary>
public sealed record ConnectionFailure(
    string Criterion,
    string Field,
    bool Refused,
    string Reason)
{
    /// <summary>The connection result that criterion resolves to, for a one-call test.</summary>
    public PluginConnectionResult ToResult() => Refused
        ? PluginConnectionResult.Refused(Reason)
        : PluginConnectionResult.Unreachable(Reason);

    /// <summary>The failed-test record the same judgement becomes.</summary>
    public PluginTestError ToTestError() => new(Criterion, Reason, Field);
}

/// <summary>
/// Turns a connection-shaped exception into a <see cref="ConnectionFailure"/> an operator can read
/// off a settings page.
/// </summary>
/// <remarks>
/// The shapes are decided in this order:
/// <list type="bullet">
/// <item>the host's authentication fault, by runtime type name;</item>
/// <item>a TLS rejection, by <see cref="TlsRejection"/>;</item>
/// <item>a definitive bearer refusal — 401 or 403;</item>
/// <item>an invalid address;</item>
/// <item>any other HTTP status the endpoint answered with;</item>
/// <item>a response that arrived but could not be read;</item>
/// </list>
/// anything else is left to the catch-all, which names the failure without guessing at it.
/// </remarks>
public static class ConnectionFailureClassifier
{
    /// <summary>
    /// The fault is matched by its full type name, so renaming or moving that type turns off this
    /// first rule without any error.
    /// </summary>
    private const string AuthFaultType = "Selravo.Core.Auth.ConnectionAuthException";

    /// <param name="failure">The exception a connection attempt surfaced.</param>
    /// <param name="target">What is being reached — "server", "identity provider" — for the message.</param>
    /// <param name="label">The connection's operator-supplied label.</param>
    /// <param name="page">
    /// The settings page the connection's authentication is configured on, when the caller has one.
    /// Left <see langword="null"/>, the sentence names the field without naming a page.
    /// </param>
    /// <param name="tokenSent">
    /// Whether a bearer token was attached to the refused request; <see langword="null"/> when the
    /// caller did not inspect it. It only selects between the sentences that say the server
    /// required a token this connection did not send and the one that says the server refused the
    /// token it did send.
    /// </param>
    /// <param name="hostSignInOff">
    /// Whether the no-token refusal happened while the host's sign-in switch was off, which selects
    /// the sentence that names that switch. It drives nothing else.
    /// </param>
    public static ConnectionFailure Classify(
        Exception failure,
        string target,
        string label,
        string? page = null,
        bool? tokenSent = null,
        bool hostSignInOff = false)
    {
        ArgumentNullException.ThrowIfNull(failure);

        // The whole chain is searched, so a wrapped authentication fault takes precedence over
        // every rule below, even when an outer exception carries a status.
        var auth = ExceptionChain.Walk(failure)
            .FirstOrDefault(e => e.GetType().FullName == AuthFaultType);
        if (auth is not null)
        {
            // A transient authentication fault may clear on the next attempt; any other is refused.
            return new ConnectionFailure(
                Criterion: "Authentication",
                Field: "Auth",
                Refused: !IsTransientAuthFault(auth),
                Reason: PluginFailure.Clean(auth.Message));
        }

        var tls = TlsRejection.Find(failure);
        if (tls is not null)
        {
            return new ConnectionFailure(
                Criterion: "Certificate trust",
                Field: null,
                Refused: true,
                Reason: Sentence($"{label}: the TLS connection to {target} was rejected: " +
                                 Detail(tls)));
        }

        // 401 and 403 must be checked before the general status rule, which would otherwise report
        // them as a reachable endpoint that was not refused.
        var denied = ExceptionChain.Walk(failure)
            .OfType<HttpRequestException>()
            .FirstOrDefault(e => e.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden);
        if (denied is not null)
        {
            return new ConnectionFailure(
                Criterion: "Authentication",
                Field: "Auth",
                Refused: true,
                Reason: Denied(denied, target, label, page, tokenSent, hostSignInOff));
        }

        // An invalid address is also checked before the status rules, and its message describes
        // the outermost failure.
        if (ExceptionChain.Walk(failure).OfType<UriFormatException>().FirstOrDefault() is not null)
        {
            return new ConnectionFailure(
                Criterion: "Address",
                Field: "Host",
                Refused: true,
                Reason: Sentence($"{label}: the address of {target} is not valid: " +
                                 Detail(failure)));
        }

        // Any other status means the endpoint answered, so the host is reachable.
        var endpoint = ExceptionChain.Walk(failure)
            .OfType<HttpRequestException>()
            .FirstOrDefault(e => e.StatusCode is not null);
        if (endpoint is not null)
        {
            // The null-forgiving cast is sound because the filter required a status. For example,
            // 503 reads "Server answered 503 (ServiceUnavailable)."
            return new ConnectionFailure(
                Criterion: "Endpoint reachable",
                Field: "Host",
                Refused: false,
                Reason: $"{label}: {Capitalised(target)} answered {(int)endpoint.StatusCode!} " +
                        $"({endpoint.StatusCode}).");
        }

        // A response that arrived but would not parse is still an answer: the host is reachable.
        if (ExceptionChain.Walk(failure).FirstOrDefault(IsUnreadableResponse) is not null)
        {
            // The detail's final period is trimmed because the sentence continues after it.
            return new ConnectionFailure(
                Criterion: "Endpoint reachable",
                Field: "Host",
                Refused: false,
                Reason: $"{label}: {Capitalised(target)} answered, but the response could not be read: " +
                        $"{Detail(failure).TrimEnd('.')}. Check that the address and port point at " +
                        $"{target}, not a proxy or another service.");
        }

        // Anything unrecognised is reported as Unreachable, not Refused.
        return new ConnectionFailure(
            Criterion: "Endpoint reachable",
            Field: "Host",
            Refused: false,
            Reason: Sentence($"{label}: {Capitalised(target)} could not be reached: {Detail(failure)}"));
    }

    // The authentication fault's type is not referenced here, so its transience is read by property.
    private static bool IsTransientAuthFault(Exception auth)
    {
        // If the property is missing, or holds anything but true, the fault counts as not
        // transient and is therefore refused.
        var value = auth.GetType().GetProperty("IsTransient")?.GetValue(auth);
        return value is true;
    }

    private static bool IsUnreadableResponse(Exception e) =>
        e is System.Text.Json.JsonException or InvalidDataException;

    // With no token sent, the sentence explains why none was sent and what to change; otherwise
    // the server refused the token this connection presented.
    private static string Denied(HttpRequestException denied, string target, string label, string? page, bool? tokenSent, bool hostSignInOff)
    {
        // Only an explicit false takes this branch; null (not inspected) and true both get the
        // sentence about a refused token.
        if (tokenSent == false)
        {
            return hostSignInOff
                ? $"{label}: Authentication is set to This host, but Pulse sign-in is turned off on " +
                  $"this host and {target} requires sign-in. Turn Pulse sign-in on for this host, " +
                  $"or set Authentication to Custom client {Where(page)}."
                : $"{label}: Authentication is set to None, but {target} requires sign-in. " +
                  $"Set Authentication to This host or Custom client {Where(page)}.";
        }

        // The status is non-null here because this exception was chosen for being 401 or 403.
        return $"{label}: {Capitalised(target)} refused the token this connection presented " +
               $"({(int)denied.StatusCode!} {denied.StatusCode}). Check Authentication, and that its " +
               $"client is allowed to use {target}.";
    }

    /// <summary>
    /// A blank or whitespace page is treated as no page.
    /// </summary>
    private static string Where(string? page) =>
        string.IsNullOrWhiteSpace(page) ? "under this connection's Authentication"
            : $"under Authentication on the {page} page";

    private static string Detail(Exception failure)
    {
        var detail = PluginFailure.Clean(failure.Message);
        // This follows InnerException only, so it reaches the innermost cause without branching
        // into aggregate members.
        var inner = failure;
        while (inner.InnerException is { } next)
        {
            inner = next;
        }

        var innerDetail = ReferenceEquals(inner, failure) ? "" : PluginFailure.Clean(inner.Message);
        // The inner message is added only when the outer one does not already contain it, ignoring
        // case. For example, "Request failed." with "Connection refused" gives "Request failed
        // (Connection refused)".
        var task = innerDetail.Length > 0
                   && !detail.Contains(innerDetail, StringComparison.OrdinalIgnoreCase)
            ? detail.TrimEnd('.') + " (" + innerDetail.TrimEnd('.') + ")"
            : detail;
        // Messages that are empty after cleaning still produce readable text.
        return task.Length == 0 ? "no reason was given" : task;
    }

    private static string Sentence(string text)
    {
        var trimmed = text.TrimEnd();
        // A period is added only when the text does not already end in terminal punctuation.
        return trimmed.EndsWith('.') || trimmed.EndsWith('!') || trimmed.EndsWith('?') ? trimmed
            : trimmed + ".";
    }

    /// <summary>
    /// "server" becomes "Server"; an empty or already capitalised target is left as it is.
    /// </summary>
    private static string Capitalised(string text) =>
        text.Length == 0 || char.IsUpper(text[0]) ? text : char.ToUpperInvariant(text[0]) + text[1..];
}
