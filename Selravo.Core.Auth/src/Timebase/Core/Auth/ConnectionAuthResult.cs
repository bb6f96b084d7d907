namespace Selravo.Core.Auth;

/// <summary>
/// What a connection should do about authentication, resolved from its <see cref="ConnectionAuthBlock"/>.
/// </summary>
/// <remarks>
/// The same resolution runs whether the connection is enabled or disabled, so a user can fix a bad setting before
/// they enable it. Only the fault's message changes: an enabled connection attaches it to a dropped
/// <see cref="ConnectionStatus">status</see>; a disabled one offers it as the reason enabling will not stick.
/// </remarks>
public abstract record ConnectionAuthResult
{
    private ConnectionAuthResult()
    {
    }

    /// <summary>Whether this result puts a token on the wire.</summary>
    public bool SendsToken => this is not None;

    /// <summary>
    /// Whether the host itself refuses to sign in to Pulse. Callers that have UI worth showing should look at this
    /// before reporting a missing token as a fault.
    /// </summary>
    public bool HostSignInOff => this is None { Warning: not null };

    /// <summary>No authentication will be given.</summary>
    /// <param name="Warning">
    /// Set when nothing will be given because the host itself refuses to sign in, so the user is told why the token
    /// is absent.
    /// </param>
    public sealed record None(string? Warning = null) : ConnectionAuthResult;

    /// <summary>Authenticate with these credentials.</summary>
    public sealed record Credentials(
        PulseCredentials Value,
        bool UsesHostIdentity,
        string? NoTokenReason = null,
        string? Connection = null,
        string? Page = null) : ConnectionAuthResult;

    /// <summary>The settings cannot be acted on. The message says what to fix, and where.</summary>
    public sealed record Fault(string Reason) : ConnectionAuthResult;
}

/// <summary>
/// Resolves a <see cref="ConnectionAuthBlock"/> into what a connection should do.
/// </summary>
public static class ConnectionAuthResolver
{
    /// <summary>
    /// Resolves <paramref name="block"/> in its mode.
    /// </summary>
    /// <param name="block">The block to resolve.</param>
    /// <param name="host">The host's own identity, for <c>Host</c>. <c>null</c> when the connection set has none.</param>
    /// <param name="defaultClientId">
    /// The client a host leaves its client ID blank for. It is taken from the connection set rather than named here.
    /// </param>
    /// <param name="connection">The connection's name, for the messages.</param>
    /// <param name="page">The wizard page the fix lives on, for the messages.</param>
    /// <returns>What to do now.</returns>
    public static ConnectionAuthResult Resolve(
        ConnectionAuthBlock block,
        PulseHostIdentity? host,
        string defaultClientId,
        string connection,
        string? page = null)
    {
        ArgumentNullException.ThrowIfNull(block);

        // A mode value outside the known three, such as one stored by a newer build, becomes a
        // fault rather than an exception, so the user can still be shown where to fix it.
        return block.Mode switch
        {
            ConnectionAuthMode.Host   => ResolveHost(host, defaultClientId, connection, page),
            ConnectionAuthMode.Custom => ResolveCustom(block, connection, page),
            ConnectionAuthMode.Off    => new ConnectionAuthResult.None(),
            _                         => new ConnectionAuthResult.Fault(UnreadableReason(connection, page)),
        };
    }

    /// <summary>
    /// The fault for an <see cref="ConnectionAuthMode"/> this build does not know.
    /// </summary>
    public static string UnreadableReason(string connection, string? page)
        => $"{connection}: Authentication is not valid: the stored value is not None, This host or Custom client. " +
           $"Fix it {Where(page)}.";

    private static ConnectionAuthResult ResolveCustom(ConnectionAuthBlock block, string connection, string? page)
    {
        // Every missing field is collected before returning, so one message lists them all. Two
        // missing fields read "client ID and client secret are not set. Enter them".
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(block.ClientId))
            missing.Add("client ID");
        if (string.IsNullOrWhiteSpace(block.ClientSecret))
            missing.Add("client secret");
        if (string.IsNullOrWhiteSpace(block.IdPHost))
            missing.Add("identity provider host");
        // `is not > 0` is also true for null, so a missing port, zero and a negative port are all
        // reported as not set.
        if (block.IdPPort is not > 0)
            missing.Add("identity provider port");

        if (missing.Count > 0)
        {
            return new ConnectionAuthResult.Fault(
                $"{connection}: Authentication is set to Custom client, but the " +
                $"{Join(missing)} {(missing.Count == 1 ? "is" : "are")} not set. Enter {(missing.Count == 1 ? "it" : "them")} " +
                $"{Where(page)}.");
        }

        // The secret is copied into a local so the closure keeps the value checked above, not a
        // reference back to the block.
        var secret = block.ClientSecret!;
        // TLS defaults to on when the block leaves it unset.
        var credentials = PulseCredentials.ForAddress(
            block.IdPHost!,
            block.IdPPort,
            block.IdPUseTls ?? true,
            block.ClientId!,
            () => new ValueTask<string>(secret),
            allowInsecure: true);

        // This reason is built before any token request, so a later token failure can be reported
        // against the endpoint and client ID the credentials actually use.
        var reason = $"{connection}: Authentication is set to Custom client, but Pulse at {credentials.TokenEndpoint} " +
                     $"did not issue a token for client '{credentials.ClientId}'. Check the client ID and secret {Where(page)}.";

        return new ConnectionAuthResult.Credentials(credentials, UsesHostIdentity: false, reason, connection, page);
    }

    private static ConnectionAuthResult ResolveHost(
        PulseHostIdentity? host,
        string defaultClientId,
        string connection,
        string? page)
    {
        // No host identity means This host cannot work at all, so the user is sent to Custom
        // client instead.
        if (host is null)
        {
            return new ConnectionAuthResult.Fault(
                $"{connection}: Authentication is set to This host, but this host's own identity is not " +
                $"available to this connection. Set Authentication to Custom client {Where(page)}.");
        }

        // Only an explicit false counts here; a null AuthEnabled goes on to sign in with the
        // host's settings.
        if (host.AuthEnabled == false)
        {
            // Sign-in being off on the host is not a fault: the connection goes ahead without a
            // token, and the warning sets HostSignInOff so the UI can say why.
            return new ConnectionAuthResult.None(
                $"{connection}: Authentication is set to This host but Pulse sign-in is turned off on this host, so " +
                "it connects without a token.");
        }

        // A blank host client ID falls back to the connection set's default client, so only a
        // blank default makes the client ID count as missing below.
        var clientId = string.IsNullOrWhiteSpace(host.ClientId) ? defaultClientId : host.ClientId!;

        // This host's own settings, not the connection's: Authentication is "This host", so the settings that
        // hold a wrong host, port or client live with it.
        var missing = new List<string>();
        // These checks use the resolved client ID, so the host's blank ID is treated as missing
        // only when the default is blank too.
        if (string.IsNullOrWhiteSpace(clientId))
            missing.Add("client ID");
        if (string.IsNullOrWhiteSpace(host.Host))
            missing.Add("Pulse host");
        if (host.Port is not > 0)
            missing.Add("Pulse port");

        var noSecret = string.IsNullOrWhiteSpace(host.ClientSecret);

        // Only the secret unset, and nothing else the host signs in with is missing.
        if (missing.Count == 0 && noSecret)
        {
            return new ConnectionAuthResult.Fault(
                $"{connection}: Authentication is set to This host, but this host has no client secret yet. " +
                "Enter it in the Pulse setup form.");
        }

        if (missing.Count > 0)
        {
            // The secret joins the list only when something else is already missing, so one
            // message names every gap at once. With host and port missing plus no secret, it reads
            // "Pulse host, Pulse port and client secret are not set".
            if (noSecret)
                missing.Add("client secret");

            return new ConnectionAuthResult.Fault(
                $"{connection}: Authentication is set to This host, but this host's " +
                $"{Join(missing)} {(missing.Count == 1 ? "is" : "are")} not set. Set {(missing.Count == 1 ? "it" : "them")} " +
                "under Pulse in this host's settings.");
        }

        var secret = host.ClientSecret!;
        var credentials = PulseCredentials.ForAddress(
            host.Host!,
            host.Port,
            host.UseTls ?? true,
            clientId,
            () => new ValueTask<string>(secret),
            allowInsecure: true);

        // The likely cause of no token is named as the host's secret, because the host, port and
        // client ID were already checked above.
        var reason = $"{connection}: Authentication is set to This host, but Pulse at {credentials.TokenEndpoint} did " +
                     $"not issue a token for this host's client '{credentials.ClientId}'. Check the client secret " +
                     "under Pulse in this host's settings.";

        return new ConnectionAuthResult.Credentials(credentials, UsesHostIdentity: true, reason, connection, page);
    }

    /// <summary>
    /// The reason to give when the identity provider cannot be reached.
    /// </summary>
    public static string IdentityProviderUnreachable(string connection, string endpoint)
        => connection + ": Pulse at " + endpoint + " could not be reached.";

    /// <summary>
    /// The reason to give when the identity provider accepts the connection but never answers it.
    /// </summary>
    public static string IdentityProviderNoAnswer(string connection, string endpoint)
        => connection + ": Pulse at " + endpoint + " did not answer.";

    /// <summary>
    /// The reason to give when the identity provider answered, but not over the transport the connection asked for.
    /// </summary>
    /// <param name="connection">The connection's name.</param>
    /// <param name="endpoint">The endpoint that was asked.</param>
    /// <param name="usesHostIdentity">
    /// Whether <paramref name="endpoint"/> is this host's own Pulse: its settings live under Pulse in this host's
    /// settings, otherwise under Authentication.
    /// </param>
    /// <param name="page">The wizard page holding Authentication, when there is one.</param>
    /// <param name="tls">The transport the connection tried.</param>
    public static string IdentityProviderWrongTransport(
        string connection,
        string endpoint,
        bool usesHostIdentity,
        string? page,
        bool tls)
        => $"{connection}: Pulse at {endpoint} did not answer over {(tls ? "TLS" : "plain HTTP")}: check " +
           (usesHostIdentity
               ? "the Pulse host, port and TLS setting under Pulse in this host's settings."
               : "the identity provider host, port and TLS setting " + Where(page) + ".");

    /// <summary>The reason to give when the identity provider answered but issued no token.</summary>
    public static string IdentityProviderIssuedNoToken(string connection, string endpoint)
        => connection + ": Pulse at " + endpoint + " answered but issued no token.";

    /// <summary>
    /// With no wizard page, messages point at the connection's own Authentication setting, so a
    /// blank page still gives a usable location.
    /// </summary>
    private static string Where(string? page)
        => string.IsNullOrWhiteSpace(page)
            ? "under this connection's Authentication"
            : "under Authentication on the " + page + " page";

    /// <summary>
    /// This expects at least one part; an empty list would fail at parts[^1]. Three or more parts
    /// join with commas and a final "and", with no serial comma: "a, b and c".
    /// </summary>
    private static string Join(IReadOnlyList<string> parts)
        => parts.Count switch
        {
            1 => parts[0],
            2 => parts[0] + " and " + parts[1],
            _ => string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1],
        };
}

/// <summary>
/// A fault raised while resolving or acquiring authentication.
/// </summary>
public sealed class ConnectionAuthException : InvalidOperationException
{
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="message">A user-presentable explanation.</param>
    public ConnectionAuthException(string message) : this(message, isTransient: false)
    {
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="message">A user-presentable explanation.</param>
    /// <param name="isTransient">Whether retrying could succeed.</param>
    public ConnectionAuthException(string message, bool isTransient) : base(message) =>
        IsTransient = isTransient;

    /// <summary>Whether retrying could succeed.</summary>
    public bool IsTransient { get; }
}
