using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.Apache.Kafka;

/// <summary>
/// Validation for the Kafka egress options: the per-subscription topic rules layered on the
/// shared mode rules, and the connection-level security rules.
/// </summary>
/// <remarks>
/// <para>
/// These rules live here rather than in <c>KafkaEgressOptions</c> itself. Kafka has a lot of
/// legal shapes, so no <c>DataAnnotations</c> attribute can cover the combinations (which SASL
/// mechanism needs which credential, that <c>PLAINTEXT</c> should not authenticate at all); and a
/// misconfigured Kafka service fails with an opaque code (<c>_ALL_BROKERS_DOWN</c>,
/// <c>LEADER_NOT_AVAILABLE</c>) that gives the operator no path to a fix. Each problem found here
/// is a named, actionable message.
/// </para>
/// <para>
/// .NET's Kafka client hands TLS material straight to librdkafka, which reads certificates from
/// DISK by PATH. There is no PEM-bytes or certificate-object setting. Hence the
/// <see cref="File.Exists(string)"/> checks below: failing here says the file is missing and names
/// its path, where the alternative would surface much later as an opaque TLS handshake error.
/// </para>
/// </remarks>
/// <example>
/// <code>
/// IReadOnlyList&lt;string&gt; problems = KafkaEgressValidator.ValidateConnection(options);
/// foreach (string problem in problems) logger.LogError(problem);
/// </code>
/// </example>
internal static class KafkaEgressValidator
{
    // Characters Kafka itself refuses in a topic name. ':' is the reason a per-instance
    // URI topic fails (its URIs are full of colons); '/' and whitespace are second nature
    // to anyone coming from MQTT, which is where the ambiguity crept in.
    private static readonly char[] IllegalTopicChars = [':', '/', '\\', ',', ' ', '"', '\''];

    // Tokens whose substituted value is a URI. EgressDestinationTemplate escapes those,
    // so they still substitute - into a topic that then misses every reader filter.
    private static readonly string[] UriTokens =
        ["[instance.uri]", "[instance.@uri]", "[type.uri]", "[type.@uri]", "[property.uri]", "[property.@uri]"];

    /// <summary>
    /// Connection-level findings: security protocol vs. authentication, TLS material vs. protocol,
    /// and Kerberos/keytab presence. Broker-connectivity failures are the
    /// instance's business; these are fixed by editing configuration, so the same check applies
    /// whether the service is running or not.
    /// </summary>
    /// <param name="options">The options snapshot to validate.</param>
    /// <returns>Zero or more human-readable problem strings; empty when the options pass.</returns>
    public static IReadOnlyList<string> ValidateConnection(KafkaEgressOptions options)
    {
        List<string> problems = [];
        // SaslPlaintext and SaslSsl authenticate. Ssl and SaslSsl encrypt. SaslSsl is the only
        // protocol that does both.
        bool saslUsed = options.SecurityProtocol is KafkaSecurityProtocol.SaslPlaintext or KafkaSecurityProtocol.SaslSsl;
        bool tlsUsed  = options.SecurityProtocol is KafkaSecurityProtocol.Ssl or KafkaSecurityProtocol.SaslSsl;

        if (string.IsNullOrWhiteSpace(options.BootstrapServers))
        {
            problems.Add("Bootstrap servers is empty; the producer cannot connect.");
        }

        // This check runs alongside the credential checks below. It warns about the transport, not
        // about missing settings.
        if (options.SecurityProtocol == KafkaSecurityProtocol.SaslPlaintext)
        {
            problems.Add("SecurityProtocol is SaslPlaintext, so SASL credentials cross the network unencrypted. " +
                         "Use SaslSsl unless this is a trusted, isolated network.");
        }

        if (saslUsed)
        {
            switch (options.SaslMechanism)
            {
                // Plain and both SCRAM variants need the same username and password pair, so they
                // share one set of checks.
                case KafkaSaslMechanism.Plain:
                case KafkaSaslMechanism.ScramSha256:
                case KafkaSaslMechanism.ScramSha512:
                    if (string.IsNullOrWhiteSpace(options.SaslUsername))
                    {
                        problems.Add($"SASL mechanism {options.SaslMechanism} requires a SASL username.");
                    }
                    if (string.IsNullOrWhiteSpace(options.SaslPassword))
                    {
                        problems.Add($"SASL mechanism {options.SaslMechanism} requires a SASL password.");
                    }
                    break;

                // Only the keytab path is checked on disk. The service name is a plain string that
                // is only checked for being non-blank.
                case KafkaSaslMechanism.Gssapi:
                    if (string.IsNullOrWhiteSpace(options.SaslKerberosServiceName))
                    {
                        problems.Add("SASL mechanism Gssapi requires a Kerberos service name (usually 'kafka').");
                    }
                    // With a principal but no keytab, authentication silently depends on whatever ticket
                    // cache happens to exist on the box - fine for an interactive developer, not for a
                    // long-running service.
                    if (string.IsNullOrWhiteSpace(options.SaslKerberosKeytab))
                    {
                        // A missing keytab is a warning, not a hard stop. The ticket-cache route
                        // can still authenticate.
                        problems.Add("SASL mechanism Gssapi has no keytab configured, so authentication " +
                                     "depends on an externally-refreshed ticket cache. A long-running service " +
                                     "should use a keytab.");
                    }
                    else if (!File.Exists(options.SaslKerberosKeytab))
                    {
                        problems.Add($"Kerberos keytab '{options.SaslKerberosKeytab}' was not found or is not readable " +
                                     "by the Bridge service account.");
                    }
                    break;

                // Each OAuth field is reported separately, so one run lists every missing value.
                case KafkaSaslMechanism.OAuthBearer:
                    if (string.IsNullOrWhiteSpace(options.OauthTokenEndpointUrl))
                    {
                        problems.Add("SASL mechanism OAuthBearer requires an OAuth token endpoint.");
                    }
                    if (string.IsNullOrWhiteSpace(options.OauthClientId))
                    {
                        problems.Add("SASL mechanism OAuthBearer requires an OAuth client ID.");
                    }
                    if (string.IsNullOrWhiteSpace(options.OauthClientSecret))
                    {
                        problems.Add("SASL mechanism OAuthBearer requires an OAuth client secret.");
                    }
                    break;
            }
        }
        else if (!string.IsNullOrWhiteSpace(options.SaslUsername) ||
                 !string.IsNullOrWhiteSpace(options.SaslPassword))
        {
            // Only username and password are checked here. Leftover OAuth or Kerberos settings
            // under a non-SASL protocol are not reported.
            problems.Add($"SASL credentials are set but SecurityProtocol is {options.SecurityProtocol}, which does " +
                         "not use SASL - they are ignored. Clear them, or switch to SaslSsl.");
        }

        // The client certificate is meaningless without its key, and the broker cannot verify
        // this client without the certificate. Catching the one-sided case here avoids a TLS
        // handshake that fails with no indication that client auth was even attempted.
        bool hasClientCert = !string.IsNullOrWhiteSpace(options.SslCertificateLocation);
        bool hasClientKey  = !string.IsNullOrWhiteSpace(options.SslKeyLocation);
        // True when exactly one of certificate and key is set. Having neither is fine, because
        // that just means no mutual TLS.
        if (hasClientCert != hasClientKey)
        {
            problems.Add("Mutual TLS needs both a client certificate and a client key; only one is set, so " +
                         "client certificate authentication will not be attempted.");
        }

        // All three TLS paths are read from disk by librdkafka (there is no PEM-bytes or
        // certificate-object setting) - see the class remarks.
        (string path, string label)[] tlsFiles =
        [
            (options.SslCaLocation,          "CA certificate"),
            (options.SslCertificateLocation, "Client certificate"),
            (options.SslKeyLocation,         "Client key"),
        ];

        foreach ((string path, string label) in tlsFiles)
        {
            // Blank paths are skipped. An unset path means the setting is not in use, not that the
            // file is missing.
            if (!string.IsNullOrWhiteSpace(path) && !File.Exists(path))
            {
                problems.Add($"{label} '{path}' was not found or is not readable by the Bridge service account.");
            }
        }

        // This is reported under every protocol, including ones that do not use TLS.
        if (options.SkipSslVerification)
        {
            problems.Add("Skip certificate verification is enabled, so the broker's identity is not checked. " +
                         "Test clusters only - supply a CA certificate instead for anything else.");
        }

        // Only the CA and client certificate count as TLS material here. A lone key path has
        // already been reported as one-sided mutual TLS above.
        if (!tlsUsed && (hasClientCert || !string.IsNullOrWhiteSpace(options.SslCaLocation)))
        {
            problems.Add($"TLS material is configured but SecurityProtocol is {options.SecurityProtocol}, which does not " +
                         "use TLS - it is ignored.");
        }

        return problems;
    }

    /// <summary>
    /// Validate one subscription's Kafka options against the rules that matter.
    /// Kafka's bar for a topic name is stricter than the dotted-segment templates
    /// the other egress plugins assume, so we check it here rather than in the
    /// shared `EgressDestinationTemplate.Validate`.
    /// </summary>
    /// <param name="s">The subscription's Kafka options.</param>
    /// <param name="subscriptionName">
    /// The subscription's dictionary key, used to label each problem; may be null.
    /// </param>
    /// <returns>Zero or more human-readable problem strings; empty when the options pass.</returns>
    public static IReadOnlyList<string> Validate(
        KafkaEgressSubscriptionOptions      s,
        string? subscriptionName = null)
    {
        List<string> problems = [];
        // The configured name, not the routing key - two subscriptions can share a
        // routing key now Instance can scope them apart.
        string scope = EgressSubscriptionValidation.Describe(
            s.Mode, s.TypeUri, s.InstanceUri, s.PropertyUri, subscriptionName);

        // An empty template is not "skip this subscription": the subscription looks configured
        // but produces nothing, so say so explicitly.
        if (string.IsNullOrWhiteSpace(s.Topic))
        {
            problems.Add($"{scope}: Topic is empty; nothing will be produced for this subscription.");
            // Returns early because every later check reads Topic, and an empty topic would only
            // add noise after this finding.
            return problems;
        }

        // Tokens are stripped before scanning, so 'plant.[instance.@name]' is judged only on
        // 'plant.'. The '.' inside the token never reaches the illegal list.
        char[] illegal = StripTokens(s.Topic).Where(c => IllegalTopicChars.Contains(c)).Distinct().ToArray();
        if (illegal.Length > 0)
        {
            problems.Add($"{scope}: Topic '{s.Topic}' contains character(s) Kafka does not allow in a topic name " +
                         $"({string.Join(" ", illegal.Select(c => $"'{c}'"))}). " +
                         "Legal characters are letters, digits, '.', '_' and '-'.");
        }

        // A URI token is legal in a topic, so the tokens-stripped check above misses it - but
        // the substituted value has ':' and '/' in it, and EgressDestinationTemplate escapes
        // it. The failure is silent: the destination resolves cleanly, just to a name nothing
        // matches. So an Atlas instance 'urn:demo:F-101' puts its readings in 'urn_3Ademo_3AF-101'.
        if (UriTokens.Any(t => s.Topic.Contains(t, StringComparison.Ordinal)))
        {
            problems.Add($"{scope}: Topic '{s.Topic}' interpolates a URI token. Characters outside " +
                         "[A-Za-z0-9._-] in a substituted value are escaped as _XX, so 'urn:demo:F-101' " +
                         "becomes 'urn_3Ademo_3AF-101', and a topic per instance rarely scales. For a readable " +
                         "topic use [instance.@name]; to partition by instance without creating topics, use a " +
                         "static topic with [instance.uri] as the Record key.");
        }

        // Only modes that emit several instances need a key to keep per-instance ordering. A
        // single-instance subscription produces only one instance's records, so they stay in order
        // without one.
        if (string.IsNullOrWhiteSpace(s.MessageKey) &&
            EgressDestinationTemplate.EmitsMultipleInstances(s.Mode))
        {
            problems.Add($"{scope}: a {s.Mode} subscription emits multiple instances with no Record key, so records " +
                         "round-robin across partitions and per-instance ordering is not preserved. Set [instance.uri] " +
                         "unless you deliberately want throughput over ordering.");
        }

        problems.AddRange(EgressSubscriptionValidation.ValidateModeUris(
            s.Mode, s.TypeUri, s.InstanceUri, s.PropertyUri, scope));

        // Shared substitution rules: unknown tokens and field selectors.
        foreach (string p in EgressDestinationTemplate.Validate(s.Topic))
        {
            problems.Add($"{scope}: {p}");
        }

        if (EgressDestinationTemplate.InstanceTokenError(s.Mode, s.Topic) is { } tokenError)
        {
            problems.Add($"{scope}: {tokenError}");
        }

        // An empty or null key is still passed to the shared template check.
        foreach (string p in EgressDestinationTemplate.Validate(s.MessageKey))
        {
            problems.Add($"{scope}: {p}");
        }

        return problems;
    }

    // Re-serialise with the placeholders deleted, so the illegal-character scan sees only
    // the literal parts. Tokens are not literal topic text.
    private static string StripTokens(string template)
    {
        // Nested brackets are tracked by depth, so '[a[b]c]x' keeps only 'x'. A stray ']' at depth
        // 0 is dropped rather than allowed to go negative.
        var result = new System.Text.StringBuilder(template.Length);
        int depth = 0;
        foreach (char c in template)
        {
            if (c == '[') { depth++; continue; }
            if (c == ']') { if (depth > 0) { depth--; } continue; }
            if (depth == 0) { result.Append(c); }
        }
        return result.ToString();
    }
}
