using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.IETF.Http;

/// <summary>
/// Maps a stored HTTP egress subscription onto the route-agnostic
/// <see cref="EgressSubscription"/> the core filters on - branch, domain, mode,
/// URI selection and the full-row gate - and carries the HTTP request shape
/// (<see cref="HttpEgressSubscriptionOptions.Path"/> / <c>Measurement</c>) as its
/// destination templates.
/// </summary>
/// <remarks>
/// The remaining HTTP fields - method, body format, InfluxDB line-protocol options,
/// tag/field extraction and batch mode - are request-building details the generic
/// <c>POST</c>/<c>PUT</c>/<c>PATCH</c> sender consults directly, so they do not
/// belong in the route-agnostic selector.
/// </remarks>
internal static class HttpEgressSubscriptionConverter
{
    /// <summary>
    /// Builds the selector for one HTTP subscription, or returns <c>false</c> for a
    /// row that has no valid mode (already rejected by <see cref="HttpEgressValidator"/>).
    /// </summary>
    public static bool TryToEgressSubscription(string name, HttpEgressSubscriptionOptions o, out EgressSubscription? subscription)
    {
        subscription = null;

        // A row without a mode cannot be selected on, so it yields false and leaves the out value
        // null.
        if (o.Mode is not { } mode)
        {
            return false;
        }

        subscription = new EgressSubscription(o.Branch, o.Domain, mode, o.TypeUri, o.InstanceUri, o.PropertyUri, o.EmitFullRow, o.IncludeWatermarks)
        {
            Name = name,
            EnumValues = o.EnumValues,
            DestinationTemplates = NonBlank(o.Path, o.Measurement)
        };

        return true;
    }

    /// <summary>
    /// Keeps the non-blank templates in argument order. A Path of "/api/v2/write" with a blank
    /// Measurement gives a one-element array, and two blank values give an empty array.
    /// </summary>
    private static string[] NonBlank(params string[] templates)
        => templates.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t).ToArray();
}
