using System.Collections.Generic;
using System.Linq;
using System.Text;
using Selravo.Core.Metrics;

namespace Selravo.Pulse.Services.Metrics;

/// <summary>
/// The names of Pulse's own usage counters, read by Portal as consumption
/// against every gated resource: Gage usage and identity providers among them.
/// </summary>
/// <remarks>
/// Pulse is the Mediator: these are its own counters, so the tracker is
/// registered in the mediator and everything reporting to Portal reads from
/// there rather than self-reporting.
/// </remarks>
public static class PulseUsageMetrics
{
    /// <summary>
    /// Gage model invocations.
    /// </summary>
    public const string GageUsage = "Gage Usage";

    /// <summary>Whether Gage has a usable model, 1 or 0.</summary>
    public const string GageEnabled = "Gage Enabled";

    /// <summary>
    /// Identity providers configured.
    /// </summary>
    public const string IdPs = "IdPs";

    // Pulse's authorization server.

    /// <summary>
    /// Access tokens issued, broken down by the grant dimension below.
    /// </summary>
    public const string TokensIssued = "Auth:TokensIssued";

    // "Auth:TokensIssued:Grant:{name}".

    /// <summary>The token endpoint's grant values.</summary>
    public const string GrantDimension = "Grant";

    /// <summary>
    /// The grants Pulse's token endpoint issues, with an NVPair dimension
    /// in the telemetry Dimensions object.
    /// </summary>
    public static readonly IReadOnlyList<string> Grants =
    [
        "client_credentials",
        "authorization_code",
        "refresh_token"
    ];

    /// <summary>Token requests refused.</summary>
    public const string Failures = "Auth:Failures";

    // "Auth:Failures:Reason:{name}".

    /// <summary>The failure-reason dimension name.</summary>
    public const string ReasonDimension = "Reason";

    /// <summary>
    /// The failure reasons Pulse's token endpoint emits, with an NVPair
    /// dimension in the telemetry Dimensions object.
    /// </summary>
    public static class FailureReasons
    {
        /// <summary>No such client identifier.</summary>
        public const string UnknownClient = "UnknownClient";

        /// <summary>Wrong secret.</summary>
        public const string BadSecret = "BadSecret";

        /// <summary>
        /// The client's secret is not configured — the client exists but
        /// holds no secret, so nothing on the secret grant can
        /// authenticate as it.
        /// </summary>
        public const string SecretNotConfigured = "SecretNotConfigured";

        /// <summary>Unknown, already-spent, or wrong-format code.</summary>
        public const string InvalidCode = "InvalidCode";

        /// <summary>PKCE verifier did not match.</summary>
        public const string PkceFailed = "PkceFailed";

        /// <summary>Refresh token unknown or revoked.</summary>
        public const string InvalidRefreshToken = "InvalidRefreshToken";

        /// <summary>Grant type not supported.</summary>
        public const string UnsupportedGrant = "UnsupportedGrant";

        /// <summary>No signing key generated on this Pulse instance.</summary>
        public const string NoSigningKey = "NoSigningKey";

        /// <summary>Storage could not record the interaction.</summary>
        public const string StorageError = "StorageError";

        /// <summary>Every failure reason the token endpoint emits.</summary>
        public static readonly IReadOnlyList<string> All =
        [
            UnknownClient, BadSecret, SecretNotConfigured, InvalidCode,
            PkceFailed, InvalidRefreshToken, UnsupportedGrant, NoSigningKey,
            StorageError
        ];
    }

    /// <summary>
    /// Gage requests by target model, <c>Gage:Requests:Model:{handle}</c>:
    /// the outbound requests proxied to a model's provider.
    /// </summary>
    public const string GageRequests = "Gage:Requests";

    /// <summary>The targeted-model dimension name.</summary>
    public const string ModelDimension = "Model";

    /// <summary>Prompt tokens processed by Gage, summed over models.</summary>
    public const string GagePromptTokens = "Gage:PromptTokens";

    /// <summary>Output tokens processed by Gage, summed over models.</summary>
    public const string GageOutputTokens = "Gage:OutputTokens";

    /// <summary>
    /// Requests blocked at Gage's edge by its rate limits.
    /// </summary>
    public const string GageBlocked = "Gage:Blocked";

    /// <summary>
    /// Requests denied at Gage's surface gate — authorization, quota, or
    /// the user's targeted-model rules.
    /// </summary>
    public const string GageForbidden = "Gage:Forbidden";

    /// <summary>Messages queued, depth.</summary>
    public const string MessagesDepth = "Messages:Depth";

    /// <summary>Messages forwarded to Portal, count.</summary>
    public const string MessagesForwarded = "Messages:Forwarded";

    /// <summary>Messages that failed to forward, count.</summary>
    public const string MessageForwardFailures = "Messages:ForwardFailures";

    /// <summary>Clients configured, count.</summary>
    public const string ClientsConfigured = "Clients:Configured";

    /// <summary>Users configured, count.</summary>
    public const string UsersConfigured = "Users:Configured";

    /// <summary>
    /// Days until this installation's Pulse certificate expires.
    /// </summary>
    public const string CertificateDaysToExpiry = "Certificate:DaysToExpiry";

    /// <summary>
    /// Composite names follow "{metric}:{dimension}:{value}". For example,
    /// TokensIssuedBy("refresh_token") gives "Auth:TokensIssued:Grant:refresh_token". Counters
    /// expands every grant this way, so each combination is listed up front. Grant and reason
    /// values are used as given; they come from the fixed lists above.
    /// </summary>
    public static string TokensIssuedBy(string grant) => $"{TokensIssued}:{GrantDimension}:{grant}";

    /// <summary>
    /// For example, FailedBecause("BadSecret") gives "Auth:Failures:Reason:BadSecret". Counters
    /// lists one such name for every entry in FailureReasons.All.
    /// </summary>
    public static string FailedBecause(string reason) => $"{Failures}:{ReasonDimension}:{reason}";

    /// <summary>
    /// Only model handles are sanitised. Counters lists just the bare GageRequests name, so
    /// per-model names are built when they are used. For example, "model.v2 beta" gives
    /// "Gage:Requests:Model:model_v2_beta".
    /// </summary>
    public static string GageRequestsFor(string modelHandle) => $"{GageRequests}:{ModelDimension}:{Sanitise(modelHandle)}";

    /// <summary>
    /// Every character other than a letter, a digit, '-' or '_' becomes '_'. A ':' in a handle
    /// therefore cannot add a segment to the name. The output has one character for each input
    /// char: a surrogate half is not a letter or digit, so it becomes '_'. IsLetterOrDigit is
    /// Unicode-aware, so non-ASCII letters pass through unchanged. An empty handle gives an empty
    /// segment, and a null handle throws.
    /// </summary>
    private static string Sanitise(string segment)
    {
        var sb = new StringBuilder(segment.Length);
        foreach (var c in segment)
        {
            sb.Append(char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_');
        }
        return sb.ToString();
    }

    /// <summary>Counter metrics Pulse registers.</summary>
    public static readonly IReadOnlyList<string> Counters =
    [
        ..Grants.Select(TokensIssuedBy),
        ..FailureReasons.All.Select(FailedBecause),
        GageRequests,
        GagePromptTokens,
        GageOutputTokens,
        GageBlocked,
        GageForbidden,
        GageUsage,
        MessagesForwarded,
        MessageForwardFailures
    ];

    /// <summary>Level metrics Pulse registers.</summary>
    public static readonly IReadOnlyList<string> Levels =
    [
        MessagesDepth,
        ClientsConfigured,
        UsersConfigured,
        GageEnabled,
        IdPs
    ];
}
