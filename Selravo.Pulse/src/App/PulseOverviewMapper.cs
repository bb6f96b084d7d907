using Selravo.Pulse.Domain.Instances;

namespace Selravo.Pulse.App;

/// <summary>
/// Folds the Pulse instance's own state into the Overview's shape.
///
/// A pure function of its argument: every reading is gathered before
/// Map runs.
/// </summary>
public static class PulseOverviewMapper
{
    /// <summary>Licenses inside this window are <i>expiring</i>, not merely counted.</summary>
    public const int ExpiringWithinDays = 30;

    /// <summary>
    /// Builds the whole Overview from readings gathered beforehand; nowUtc is passed in rather than
    /// read here, so the same readings and instant always give the same result.
    /// </summary>
    public static PulseOverview Map(OverviewReadings readings, DateTime nowUtc)
    {
        var onboarding = BuildOnboarding(readings.Clients);

        var identity = new IdentityPanel(
            Clients: readings.Clients.Count,
            Users: readings.UserCount);

        // Copied field by field from the gage reading, with no derivation.
        var gage = new GagePanel(
            ProvidersEnabled: readings.Gage.ProvidersEnabled,
            ProvidersTotal: readings.Gage.ProvidersTotal,
            RequestsLast24h: readings.Gage.RequestsLast24h,
            ThrottledCallers: readings.Gage.ThrottledCallers);

        var instances = new InstancesPanel(
            Mirrored: readings.Portal.InstanceCount,
            Licenses: CountLicenses(readings.Portal.LicenseExpiries, nowUtc));

        var certificates = new CertificatesPanel(
            IsAutoManageEnabled: readings.Certificates.IsAutoManageEnabled,
            Leaf: Summarize(readings.Certificates.Leaf),
            RootCa: Summarize(readings.Certificates.RootCa));

        // The dashboard digest is already the wire shape; it is carried,
        // not projected into an overview-specific record.
        MessagesOverview messages = readings.Messages;

        return new PulseOverview(
            Onboarding: onboarding,
            Identity: identity,
            Gage: gage,
            Instances: instances,
            Certificates: certificates,
            Messages: messages,
            Portal: new PortalPanel(
                Connected: readings.Portal.Connected,
                LastSyncAt: readings.Portal.LastSyncAt,
                IdentityRefusal: readings.Portal.IdentityRefusal is { } refusal
                    ? new IdentityRefusalSummary(refusal.Reason, refusal.SinceUtc)
                    : null,
                // Copied in a stable order: by Since, with the serial
                // breaking ties, so an unchanged list always projects the
                // same way.
                RefusedComponents: (readings.Portal.RefusedComponents ?? [])
                    .OrderBy(component => component.Since)
                    .ThenBy(component => component.Serial, StringComparer.Ordinal)
                    .Select(component => new RefusedComponent(
                        Serial: component.Serial,
                        InstanceType: TypeOf(component),
                        Label:
                            string.IsNullOrWhiteSpace(component.MirroredLabel)
                                ? null
                                : component.MirroredLabel.Trim(),
                        Since: component.Since))
                    .ToList())
        );
    }

    /// <summary>
    /// The mirrored instance type, or, where none was recorded, the type
    /// parsed from the component's own text.
    /// </summary>
    internal static int TypeOf(RefusedComponentReading component) =>
        component.MirroredInstanceType == 0
            ? InstanceTypes.Parse(component.Component)
            : component.MirroredInstanceType;

    /// <summary>
    /// One row per connector client except this instance's own, which is not
    /// something to onboard, and in a stable order rather than HashSet's.
    /// </summary>
    private static OnboardingPanel BuildOnboarding(
        IReadOnlyList<ClientReading> clients)
    {
        // The loopback client is dropped before ordering; ties on OrderOf fall back to an ordinal
        // client-id comparison so the list is stable across runs.
        var connected = clients
            .Where(client => !PulseOnboardingTargets.IsLoopback(client.ClientId))
            .OrderBy(client => PulseOnboardingTargets.OrderOf(client.ClientId))
            .ThenBy(client => client.ClientId, StringComparer.Ordinal)
            .Select(client => new OnboardingClient(
                ClientId: client.ClientId,
                Seeded: PulseOnboardingTargets.IsSeeded(client.ClientId),
                ConnectedAt: client.LastConnectedAt,
                ConfigTarget: PulseOnboardingTargets.For(client.ClientId)))
            .ToList();

        // Counted after the loopback filter, so the instance's own client never adds to the
        // connected total.
        var connectedCount = connected.Count(client => client.ConnectedAt is not null);

        return new OnboardingPanel(Clients: connected, Connected: connectedCount);
    }

    private static LicenseCounts CountLicenses(
        IReadOnlyList<DateTime?> expiries, DateTime nowUtc)
    {
        // With 30 days, a now of 1 March gives a horizon of 31 March; a license expiring exactly
        // at the horizon still counts as expiring soon.
        var horizon = nowUtc.AddDays(ExpiringWithinDays);
        var expired = 0;
        var soon = 0;

        foreach (var expiry in expiries)
        {
            // A component with no recorded date is unlicensed, not in date;
            // counting it as either would lie about coverage.
            if (expiry is not { } when)
            {
                continue;
            }

            // Strictly before now is expired, so a license expiring at this very instant falls
            // into the expiring-soon count instead.
            if (when < nowUtc)
            {
                expired++;
            }
            else if (when <= horizon)
            {
                soon++;
            }
        }

        // Total counts every entry, undated ones included, so Total can exceed Expired plus
        // Expiring by more than the in-date licenses.
        return new LicenseCounts(
            Total: expiries.Count,
            Expired: expired,
            Expiring: soon,
            ExpiringWithinDays: ExpiringWithinDays);
    }

    private static CertificateSummary? Summarize(
        Selravo.Pulse.Application.Certificates.PulseCertificateInfo? certificate)
    {
        if (certificate is null)
        {
            return null;
        }

        // A certificate's own lifetime is the span it was issued across.
        // Floored at one day, so that a degenerate window still yields a
        // progress bar rather than a division by zero.
        var span = Math.Max(1d, (certificate.NotAfter - certificate.NotBefore).TotalDays);

        // TotalValidityDays is the floored span, so a certificate whose NotAfter equals NotBefore
        // reports a lifetime of 1 day.
        return new CertificateSummary(
            Subject: certificate.Subject,
            Thumbprint: certificate.Thumbprint,
            DaysUntilExpiration: certificate.DaysUntilExpiration,
            TotalValidityDays: span,
            IsValid: certificate.IsValid);
    }
}
