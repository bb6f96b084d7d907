/*
 * Produces human-readable warnings for a Snowpipe instance's connection settings and for each
 * subscription, returning an empty list when nothing is wrong. The connection checks are
 * independent of one another, so several warnings can come back together. The subscription checks
 * stop early on a blank channel.
 */
using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.Snowflake.SnowpipeStreaming;

internal static class SnowpipeEgressValidator
{
    /// <summary>Warnings about the connection and target settings; empty when none.</summary>
    public static IReadOnlyList<string> ValidateConnection(SnowpipeEgressOptions o)
    {
        var warnings = new List<string>();
        if (string.IsNullOrWhiteSpace(o.AccountIdentifier)) warnings.Add("Account identifier is empty; nothing can be appended.");
        if (string.IsNullOrWhiteSpace(o.User)) warnings.Add("User is empty; nothing can be appended.");
        // Either an inline PEM or a key file path is enough; the warning appears only when both
        // are blank.
        if (string.IsNullOrWhiteSpace(o.PrivateKeyPem) && string.IsNullOrWhiteSpace(o.PrivateKeyPath))
            warnings.Add("Neither a private key nor a private key path is set; Snowflake sign-in will fail.");
        if (string.IsNullOrWhiteSpace(o.Database) || string.IsNullOrWhiteSpace(o.Schema) || string.IsNullOrWhiteSpace(o.Pipe))
            warnings.Add("Database, schema and pipe must all be set; nothing can be appended.");
        if (o.RequestTimeout <= TimeSpan.Zero)
            warnings.Add($"Request timeout {o.RequestTimeout} is not positive; every append will time out.");
        return warnings;
    }

    /// <summary>Warnings about one subscription; empty when none.</summary>
    public static IReadOnlyList<string> Validate(SnowpipeEgressSubscriptionOptions s, string? subscriptionName = null)
    {
        var warnings = new List<string>();
        var where = EgressSubscriptionValidation.Describe(s.Mode, s.TypeUri, s.InstanceUri, s.PropertyUri, subscriptionName);

        // A blank channel returns at once, skipping the mode, URI and template checks, so the user
        // sees only the one warning that matters.
        if (string.IsNullOrWhiteSpace(s.Channel))
        {
            warnings.Add($"{where}: Channel is empty; nothing will be appended for this subscription.");
            return warnings;
        }

        // Every later warning is prefixed with the description built from the mode, the URIs and
        // the subscription name, so a list covering several subscriptions stays readable.
        warnings.AddRange(EgressSubscriptionValidation.ValidateModeUris(s.Mode, s.TypeUri, s.InstanceUri, s.PropertyUri, where));
        foreach (var error in EgressDestinationTemplate.Validate(s.Channel))
        {
            warnings.Add($"{where}: {error}");
        }
        if (EgressDestinationTemplate.InstanceTokenError(s.Mode, s.Channel) is { } instanceTokenError)
        {
            warnings.Add($"{where}: {instanceTokenError}");
        }
        return warnings;
    }
}
