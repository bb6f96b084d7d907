namespace Selravo.Bridge.Abstractions;

/// <summary>
/// Pure operator subscription URI rules shared by all bridge surfaces.
/// </summary>
public static class EgressSubscriptionValidation
{
    /// <summary>Return startup-rejection diagnostics for the mode's required URIs; optional existing URIs stay unchecked.</summary>
    public static IReadOnlyList<string> ValidateModeUris(
        SubscriptionMode? mode,
        string? typeUri,
        string? instanceUri,
        string? propertyUri,
        string label)
    {
        // Problems are collected rather than thrown, so one call reports every missing URI for the
        // mode together.
        List<string> errs = [];
        // A null mode requires no URIs and returns an empty list.
        if (mode is { } m)
        {
            switch (m)
            {
                case SubscriptionMode.Type:
                case SubscriptionMode.TypeDescription:
                case SubscriptionMode.TypeProperty:
                    if (string.IsNullOrWhiteSpace(typeUri))
                        errs.Add($"{label}: Mode {mode} requires a Type URI.");
                    break;
                case SubscriptionMode.Instance:
                case SubscriptionMode.InstanceProperty:
                    if (string.IsNullOrWhiteSpace(instanceUri))
                        errs.Add($"{label}: Mode {mode} requires an Instance URI.");
                    break;
            }
        }
        // This check sits outside the switch, so a property mode can report both a missing Type or
        // Instance URI and a missing Property URI.
        if ((mode is SubscriptionMode.InstanceProperty or SubscriptionMode.TypeProperty)
            && string.IsNullOrWhiteSpace(propertyUri))
            errs.Add($"{label}: Mode {mode} requires a Property URI.");
        return errs;
    }

    /// <summary>Render a compact rejection identifier needle from known subscription fields with a stable fallback.</summary>
    public static string Describe(
        SubscriptionMode? mode,
        string? typeUri,
        string? instanceUri,
        string? propertyUri,
        string? subscriptionName)
    {
        // The type URI wins over the instance URI. An empty string is still shown, because only
        // null falls through to the next choice.
        string display = typeUri ?? instanceUri ?? "(unspecified)";
        string suffix = propertyUri is null ? "" : " / " + propertyUri;
        // A blank name is left out. A real name is quoted and followed by a space before the
        // bracket.
        string name = string.IsNullOrWhiteSpace(subscriptionName) ? "" : "'" + subscriptionName + "' ";
        return $"Subscription {name}[{mode} {display}{suffix}]";
    }
}
