using System;

namespace Selravo.Portal.Shared.Messages;

using System;
using System.Collections.Generic;

/// <summary>
/// Well-known <c>Message.Type</c> values.
/// </summary>
/// <remarks>
/// The license Types form the registered contract set; any other Type, and a
/// blank one, requires the product's declared consent.
/// </remarks>
public static class MessageTypes
{
    /// <summary>
    /// Runtime license facts emitted by products that resolve install and
    /// target licenses during their license pipeline.
    /// </summary>
    public const string LicenseInstance = "License Instance";

    /// <summary>Instance-scoped target deployment facts, emitted once per target observation.</summary>
    public const string LicenseDeployment = "License Deployment";

    /// <summary>Embedded-signed-license integrity probe.</summary>
    public const string LicenseIntegrity = "License Integrity";

    /// <summary>Compact signed-license telemetry.</summary>
    public const string LicenseTelemetry = "License Telemetry";

    /// <summary>Structured operational facts about specific product activity.</summary>
    public const string Telemetry = "Telemetry";

    /// <summary>
    /// Signed-license check-ins from the client runtime.
    /// </summary>
    public const string License = "License";

    /// <summary>
    /// Whether a publish of Type <paramref name="message"/> requires declared
    /// consent: a blank Type and every Type outside the registered license
    /// contract set do.
    /// </summary>
    /// <param name="message">the publish’s Type.</param>
    public static bool RequiresConsent(string? message) =>
        (string.IsNullOrWhiteSpace(message) || !Contract.Contains(message));

    // The registered license Types that publish without a consent declaration.
    private static readonly HashSet<string> Contract = new(StringComparer.Ordinal)
    {
        LicenseInstance,
        LicenseDeployment,
        LicenseIntegrity,
        LicenseTelemetry,
    };
}
