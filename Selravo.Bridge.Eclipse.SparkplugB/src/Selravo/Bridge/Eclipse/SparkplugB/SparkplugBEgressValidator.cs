namespace Selravo.Bridge.Eclipse.SparkplugB;

using Selravo.Bridge.Abstractions;

/// <summary>
/// Validates operator-supplied Sparkplug B egress settings at configure time, where a problem can
/// surface in the operator's terms rather than as a silent drop when data actually flows. Kept
/// internal: the surface is the configure page, not a library API.
/// </summary>
internal static class SparkplugBEgressValidator
{
    // A Group ID / Edge Node ID is a single Sparkplug topic level, so the MQTT wildcards and the
    // separator are illegal in it. They are not legal in the literal text of a Device ID either:
    // Validate() rejects them outside a token.
    private static readonly char[] IllegalIdChars = { '/', '+', '#' };

    /// <summary>
    /// Validates the Sparkplug identity fields. Group ID and Edge Node ID are the
    /// `namespace/group_id/node_id/` prefix of every topic this adapter publishes on, so a blank
    /// value or one carrying a separator or wildcard is refused here.
    /// </summary>
    public static IReadOnlyList<string> ValidateIdentity(string groupId, string edgeNodeId)
    {
        List<string> problems = new();

        // Both identity fields are checked independently, so an operator with two bad fields sees
        // both problems in one pass rather than fixing them one at a time.
        if (string.IsNullOrWhiteSpace(groupId))
        {
            problems.Add("Group ID is empty; the Sparkplug topic namespace requires one.");
        }
        else if (groupId.IndexOfAny(IllegalIdChars) >= 0)
        {
            problems.Add($"Group ID '{groupId}' contains an illegal character ('/', '+' or '#').");
        }

        if (string.IsNullOrWhiteSpace(edgeNodeId))
        {
            problems.Add("Edge Node ID is empty; the Sparkplug topic namespace requires one.");
        }
        else if (edgeNodeId.IndexOfAny(IllegalIdChars) >= 0)
        {
            problems.Add($"Edge Node ID '{edgeNodeId}' contains an illegal character ('/', '+' or '#').");
        }

        return problems;
    }

    /// <summary>
    /// Returns one message per problem with a subscription's settings, each already worded for the
    /// operator rather than for the code.
    /// </summary>
    public static IReadOnlyList<string> Validate(
        SparkplugBEgressSubscriptionOptions s, string? subscriptionName = null)
    {
        List<string> problems = new();
        // The label is computed once so every message from this subscription carries the same
        // prefix the configure page shows.
        string label = Describe(s, subscriptionName);

        // A blank Device ID skips the literal-character and instance-token checks here; the core's
        // template and mode checks below still run on it.
        if (!string.IsNullOrWhiteSpace(s.DeviceId))
        {
            // Tokens are stripped first because a token's own text may legitimately contain a
            // separator, for example "[instance.a/b]" yields "" and passes, while
            // "a/[instance.id]" yields "a/" and is refused.
            string literalText = StripTokens(s.DeviceId);
            if (literalText.IndexOfAny(IllegalIdChars) >= 0)
            {
                problems.Add(
                    $"{label}: Device ID '{s.DeviceId}' contains an illegal character ('/', '+' or '#') " +
                    "outside a token; a Sparkplug device id is a single topic level.");
            }

            // An instance mode emits one Device per instance. Unless the id carries an instance
            // token, every instance lands on the same Device and their metrics interleave.
            if (EgressDestinationTemplate.EmitsMultipleInstances(s.Mode)
                && !EgressDestinationTemplate.ContainsInstanceToken(s.DeviceId))
            {
                problems.Add(
                    $"{label}: a {s.Mode} subscription emits multiple instances, but the Device ID has no " +
                    "[instance.*] token — every instance would collapse onto one Sparkplug Device.");
            }
        }

        // Appended after the Device ID checks, so the operator reads identity problems before mode
        // and URI problems.
        problems.AddRange(EgressSubscriptionValidation.ValidateModeUris(
            s.Mode, s.TypeUri, s.InstanceUri, s.PropertyUri, label));

        // The template's own problems, as the core reports them.
        foreach (string reason in EgressDestinationTemplate.Validate(s.DeviceId))
        {
            problems.Add($"{label}: {reason}");
        }

        // The instance-token device-id demand, enforced once in the core so every adapter
        // that shares the rule cannot drift onto its own convention.
        string? noToken = EgressDestinationTemplate.InstanceTokenError(s.Mode, s.DeviceId);
        if (noToken is not null)
        {
            problems.Add($"{label}: {noToken}");
        }

        return problems;
    }

    /// <summary>
    /// Removes the <c>[...]</c> tokens from a template, leaving only what Sparkplug will receive
    /// verbatim — the only text the broker's wildcard rule applies to.
    /// </summary>
    private static string StripTokens(string template)
    {
        System.Text.StringBuilder literal = new(template.Length);
        // A depth counter rather than a flag lets nested brackets close properly: "a[x[y]z]b"
        // strips to "ab".
        int tokenDepth = 0;
        foreach (char c in template)
        {
            if (c == '[')
            {
                tokenDepth++;
            }
            else if (c == ']')
            {
                // A stray ']' with no open token is dropped rather than driving the depth
                // negative, so the text after it still counts as literal.
                if (tokenDepth > 0)
                {
                    tokenDepth--;
                }
            }
            else if (tokenDepth == 0)
            {
                literal.Append(c);
            }
        }
        return literal.ToString();
    }

    private static string Describe(SparkplugBEgressSubscriptionOptions s, string? subscriptionName)
    {
        return EgressSubscriptionValidation.Describe(s.Mode, s.TypeUri, s.InstanceUri, s.PropertyUri, subscriptionName);
    }
}
