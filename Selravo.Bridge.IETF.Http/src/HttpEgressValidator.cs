/*
 * Checks HTTP egress settings and returns every finding as a readable message instead of throwing,
 * so an empty list means nothing was found. ValidateConnection looks at the connection: the base
 * URL, the fields each auth type needs, and the SSL override. Validate looks at one subscription:
 * path, method, batch mode and body format. It hands the template and mode/URI rules to
 * EgressDestinationTemplate and EgressSubscriptionValidation, and it runs the InfluxDB checks only
 * for line-protocol bodies. All members are static and share no state, so callers may run them in
 * any order.
 */
using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.IETF.Http;

/// <summary>
/// Shared validation for the HTTP egress options, used by both the
/// <see cref="HttpEgressOptions.IsConfigured"/> gate and the Properties UI so a
/// misconfiguration is reported once, identically, everywhere it is surfaced.
/// </summary>
internal static class HttpEgressValidator
{
    /// <summary>
    /// All checks run and add to one list, so one call reports every problem at once; warnings and
    /// hard errors share the list.
    /// </summary>
    public static IReadOnlyList<string> ValidateConnection(HttpEgressOptions o)
    {
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(o.BaseUrl))
        {
            errors.Add("Base URL is empty; every request will fail.");
        }
        else if (Uri.TryCreate(o.BaseUrl, UriKind.Absolute, out Uri? baseUri)
                 && baseUri.Scheme == Uri.UriSchemeHttp)
        {
            errors.Add($"Base URL '{o.BaseUrl}' uses plain HTTP, so the payload and any credentials cross the network unencrypted. Use HTTPS unless this is a trusted, isolated network.");
        }
        else if (!Uri.TryCreate(o.BaseUrl, UriKind.Absolute, out _))
        {
            // Reached only when the URL does not parse as absolute, e.g. "host/api"; an absolute
            // URL with another scheme adds no message here.
            errors.Add($"Base URL '{o.BaseUrl}' is not an absolute URL.");
        }

        // Auth types without a case here add no messages.
        switch (o.AuthType)
        {
            case HttpEgressAuthType.Bearer:
                if (string.IsNullOrWhiteSpace(o.Token))
                {
                    errors.Add("Auth type Bearer requires a Token.");
                }
                break;

            case HttpEgressAuthType.Basic:
                // Only the username is required; an empty password passes.
                if (string.IsNullOrWhiteSpace(o.Username))
                {
                    errors.Add("Auth type Basic requires a Username.");
                }
                break;

            case HttpEgressAuthType.ApiKey:
                bool hasHeader = !string.IsNullOrWhiteSpace(o.ApiKeyHeader);
                bool hasQuery = !string.IsNullOrWhiteSpace(o.ApiKeyQueryParam);
                if (!hasHeader && !hasQuery)
                {
                    errors.Add("Auth type ApiKey requires either an API key header or a query parameter.");
                }
                // Both settings are accepted, so this is a warning, not a rejection.
                if (hasHeader && hasQuery)
                {
                    errors.Add("Auth type ApiKey has both a header and a query parameter set; both are sent, which is rarely intended.");
                }
                // IsNullOrEmpty, unlike the whitespace checks above, so a key value of spaces
                // passes.
                if (string.IsNullOrEmpty(o.ApiKeyValue))
                {
                    errors.Add("Auth type ApiKey requires an API key value.");
                }
                break;

            case HttpEgressAuthType.OAuth2ClientCredentials:
                if (string.IsNullOrWhiteSpace(o.TokenUrl))
                {
                    errors.Add("Auth type OAuth2ClientCredentials requires a Token endpoint.");
                }
                if (string.IsNullOrWhiteSpace(o.ClientId))
                {
                    errors.Add("Auth type OAuth2ClientCredentials requires a Client ID.");
                }
                if (string.IsNullOrWhiteSpace(o.ClientSecret))
                {
                    errors.Add("Auth type OAuth2ClientCredentials requires a Client secret.");
                }
                break;
        }

        if (o.IgnoreSslErrors)
        {
            errors.Add("Ignore SSL errors is enabled, so the endpoint's certificate is not verified. On-premise and trusted networks only.");
        }

        return errors;
    }

    public static IReadOnlyList<string> Validate(HttpEgressSubscriptionOptions s, string? subscriptionName = null)
    {
        var errors = new List<string>();
        // Every subscription message starts with this label, so findings from several
        // subscriptions can be told apart in one list.
        string label = EgressSubscriptionValidation.Describe(s.Mode, s.TypeUri, s.InstanceUri, s.PropertyUri, subscriptionName);

        if (string.IsNullOrWhiteSpace(s.Path))
        {
            errors.Add($"{label}: Path is empty; requests go to the base URL itself.");
        }

        // The comparison ignores case, so "post" passes, but " POST" with a space does not.
        if (!IsWriteMethod(s.Method))
        {
            errors.Add($"{label}: Method '{s.Method}' does not normally carry a body. Egress sends a payload, so POST (or PUT/PATCH) is almost certainly intended.");
        }

        // With SingleRequest the URL is resolved from the first row, so an instance
        // token in the path sends every instance's rows to that one URL.
        if (EgressDestinationTemplate.ContainsInstanceToken(s.Path)
            && s.BatchMode == HttpBatchMode.SingleRequest
            && EgressDestinationTemplate.EmitsMultipleInstances(s.Mode))
        {
            errors.Add($"{label}: the Path interpolates an instance token but Batch mode is SingleRequest, so the URL resolves from the first row only and every other instance's rows post to that same URL. Use RequestPerRow, or take the instance out of the path.");
        }

        // The warning is raised for every mode except TypeDescription.
        if (s.BatchMode == HttpBatchMode.RequestPerRow
            && s.Mode is not SubscriptionMode.TypeDescription)
        {
            // A type description is one document per type, so it never batches.
            errors.Add($"{label}: Batch mode is RequestPerRow, so a rowset of N rows becomes N HTTP requests. Only use this for endpoints that cannot accept a collection.");
        }

        // The TypeDescription case is tested first, so that combination skips the InfluxDB checks
        // and reports only this message.
        if (s.Mode == SubscriptionMode.TypeDescription
            && s.BodyFormat == HttpBodyFormat.InfluxLineProtocol)
        {
            errors.Add($"{label}: a type description is a JSON document and cannot be written as InfluxLineProtocol; nothing will be sent. Use the Json body format.");
        }
        else if (s.BodyFormat == HttpBodyFormat.InfluxLineProtocol)
        {
            // ValidateInflux is a lazy iterator; AddRange enumerates it fully, so all of its
            // messages are added here.
            errors.AddRange(ValidateInflux(s, label));
        }
        else if (!string.IsNullOrWhiteSpace(s.Measurement) || s.TagProperties.Count > 0 || s.FieldProperties.Count > 0)
        {
            errors.Add($"{label}: InfluxDB settings (measurement, tags, fields) are set but Body format is {s.BodyFormat}, so they are ignored.");
        }

        errors.AddRange(EgressSubscriptionValidation.ValidateModeUris(s.Mode, s.TypeUri, s.InstanceUri, s.PropertyUri, label));

        // One check shared with the branch path.
        foreach (string error in EgressDestinationTemplate.Validate(s.Path))
        {
            errors.Add($"{label}: {error}");
        }

        // Path and Measurement are both destination templates, so each gets the same two template
        // checks.
        string? pathInstanceError = EgressDestinationTemplate.InstanceTokenError(s.Mode, s.Path);
        if (pathInstanceError is not null)
        {
            errors.Add($"{label}: {pathInstanceError}");
        }

        foreach (string error in EgressDestinationTemplate.Validate(s.Measurement))
        {
            errors.Add($"{label}: {error}");
        }

        // Measurement is checked even when the body format is not line protocol, alongside the
        // ignored-settings message above.
        string? measurementInstanceError = EgressDestinationTemplate.InstanceTokenError(s.Mode, s.Measurement);
        if (measurementInstanceError is not null)
        {
            errors.Add($"{label}: {measurementInstanceError}");
        }

        return errors;
    }

    /// <summary>
    /// InfluxDB v2 checks. These are the mistakes that produce data which looks like
    /// it arrived but is unusable, so they are warnings rather than hard failures.
    /// </summary>
    private static IEnumerable<string> ValidateInflux(HttpEgressSubscriptionOptions s, string label)
    {
        if (string.IsNullOrWhiteSpace(s.Measurement))
        {
            yield return $"{label}: Body format is InfluxLineProtocol but no Measurement is set, so points are written to the fallback measurement 'selravo'.";
        }

        // Example: Path "/api/v2/write?org=a&precision=s" yields "s", which is not "ns", so the
        // warning fires. With no precision parameter the result is null and nothing is reported.
        string? precision = ExtractQueryValue(s.Path, "precision");
        if (precision is not null && !precision.Equals("ns", StringComparison.OrdinalIgnoreCase))
        {
            yield return $"{label}: the Path requests precision={precision}, but line protocol is emitted in NANOSECONDS. Influx will misread every timestamp. Use precision=ns or omit it.";
        }

        // A plain substring match ignoring case, so both "/api/v2/write" and "/write" satisfy it.
        if (!s.Path.Contains("/write", StringComparison.OrdinalIgnoreCase))
        {
            yield return $"{label}: Body format is InfluxLineProtocol but the Path does not look like an Influx write endpoint (expected /api/v2/write or /write).";
        }

        // The Count guard matters because All on an empty list returns true. Example: fields [a,
        // b] with tags [a, b, c] leave no field, so the warning fires.
        if (s.FieldProperties.Count > 0 && s.FieldProperties.All(f => s.TagProperties.Contains(f)))
        {
            // A point with no fields is rejected by Influx.
            yield return $"{label}: every configured field property is also a tag property, so points would carry no fields. Influx rejects a point with no fields.";
        }
    }

    private static bool IsWriteMethod(string method)
        => method.Equals("POST", StringComparison.OrdinalIgnoreCase)
        || method.Equals("PUT", StringComparison.OrdinalIgnoreCase)
        || method.Equals("PATCH", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the text after the first '?' is searched, and the first matching key wins. Its value is
    /// returned raw, with no decoding.
    /// </summary>
    private static string? ExtractQueryValue(string path, string key)
    {
        int q = path.IndexOf('?');
        if (q < 0)
        {
            return null;
        }

        // RemoveEmptyEntries drops the empty pair in "a=1&&precision=ms", so "ms" is still found.
        foreach (string pair in path[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            // eq > 0 skips a pair with no '=' or with an empty key. "precision=" returns an empty
            // string, which Validate then reports as a precision other than ns.
            if (eq > 0 && pair[..eq].Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return pair[(eq + 1)..];
            }
        }

        return null;
    }
}
