using System.Collections.Generic;
using System.IO;
using System.Linq;
using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.Microsoft.EventHubs;

/// <summary>
/// Validation for Azure Event Hubs egress connections and subscriptions. Verifies that the
/// credentials required for the selected auth mode are present, and advises on settings that
/// are ignored or will fail on the first send.
/// </summary>
internal static class EventHubsEgressValidator
{
    // --- Instance validation ---

    public static IReadOnlyList<string> ValidateConnection(EventHubsEgressOptions o)
    {
        var advisories = new List<string>();

        // In ConnectionString mode only the connection string is checked. The namespace, hub and
        // Azure AD credential fields are not checked in this mode.
        if (o.AuthMode == EventHubsAuthMode.ConnectionString)
        {
            if (string.IsNullOrWhiteSpace(o.ConnectionString))
            {
                advisories.Add("AuthMode is ConnectionString but no connection string is set; every send will fail.");
            }
            return advisories;
        }

        // Azure AD modes address the namespace, never the entity.
        if (string.IsNullOrWhiteSpace(o.FullyQualifiedNamespace))
        {
            advisories.Add($"AuthMode {o.AuthMode} requires a fully-qualified Namespace " +
                           "(e.g. my-namespace.servicebus.windows.net); every send will fail without it.");
        }

        // An Azure AD principal is namespace-scoped: unlike a connection string it carries no EntityPath, so a
        // subscription with no hub set and an instance with no default gives the client nothing to send to.
        if (string.IsNullOrWhiteSpace(o.DefaultEventHubName) &&
            o.Subscriptions.Values.Any(s => string.IsNullOrWhiteSpace(s.EventHubName)))
        {
            advisories.Add($"AuthMode {o.AuthMode} requires an explicit event hub, but at least one subscription " +
                           "sets none and there is no instance default. Only a hub-scoped connection string can supply it implicitly.");
        }

        // Modes other than ClientSecret and ClientCertificate skip the credential checks in this
        // switch.
        switch (o.AuthMode)
        {
            case EventHubsAuthMode.ClientSecret:
                if (string.IsNullOrWhiteSpace(o.TenantId))     advisories.Add("AuthMode ClientSecret requires a Tenant ID.");
                if (string.IsNullOrWhiteSpace(o.ClientId))     advisories.Add("AuthMode ClientSecret requires a Client ID.");
                if (string.IsNullOrWhiteSpace(o.ClientSecret)) advisories.Add("AuthMode ClientSecret requires a Client secret.");
                break;

            case EventHubsAuthMode.ClientCertificate:
                if (string.IsNullOrWhiteSpace(o.TenantId))              advisories.Add("AuthMode ClientCertificate requires a Tenant ID.");
                if (string.IsNullOrWhiteSpace(o.ClientId))              advisories.Add("AuthMode ClientCertificate requires a Client ID.");
                // The file is checked for existence only when a path is given, so a missing path
                // produces one advisory, not two.
                if (string.IsNullOrWhiteSpace(o.ClientCertificatePath)) advisories.Add("AuthMode ClientCertificate requires a Client certificate path.");
                // The file is checked as the service account that runs Bridge, which is not the account
                // the operator is logged into.
                else if (!File.Exists(o.ClientCertificatePath))         advisories.Add($"Client certificate '{o.ClientCertificatePath}' was not found or is not readable by the Bridge service account.");
                break;
        }

        // This point is reached only in Azure AD modes, so any connection string set here goes
        // unused.
        if (!string.IsNullOrWhiteSpace(o.ConnectionString))
        {
            advisories.Add($"A connection string is set but AuthMode is {o.AuthMode}, so it is ignored. " +
                           "Clear it to avoid leaving an unused credential in the configuration.");
        }

        return advisories;
    }

    // --- Subscription validation ---

    public static IReadOnlyList<string> Validate(EventHubsEgressSubscriptionOptions s,
                                                 string? defaultEventHubName,
                                                 string? subscriptionName = null)
    {
        var advisories = new List<string>();
        var label = EgressSubscriptionValidation.Describe(s.Mode, s.TypeUri, s.InstanceUri, s.PropertyUri, subscriptionName);

        // This warns when neither the subscription nor the instance supplies a hub; a hub-scoped
        // connection string is the only way such a send can still work.
        if (string.IsNullOrWhiteSpace(s.EventHubName) && string.IsNullOrWhiteSpace(defaultEventHubName))
        {
            advisories.Add($"{label}: no Event hub set and the instance has no default. " +
                           "This only works if the connection string is hub-scoped (contains EntityPath); otherwise the first send fails.");
        }

        // An event hub name has no '/'; say so here rather than on the first send.
        if (!string.IsNullOrWhiteSpace(s.EventHubName) && s.EventHubName.Contains('/'))
        {
            advisories.Add($"{label}: Event hub '{s.EventHubName}' contains '/'. An event hub name is a single path segment, not a topic hierarchy - a slash-separated name will be rejected.");
        }

        // Without a partition key, events from several instances spread across partitions, so
        // ordering per instance is lost.
        if (string.IsNullOrWhiteSpace(s.PartitionKey) && EgressDestinationTemplate.EmitsMultipleInstances(s.Mode))
        {
            advisories.Add($"{label}: a {s.Mode} subscription emits multiple instances with no Partition key, so " +
                           "events round-robin across partitions and per-instance ordering is not preserved. Set [instance.uri] unless you deliberately want throughput over ordering.");
        }

        advisories.AddRange(EgressSubscriptionValidation.ValidateModeUris(s.Mode, s.TypeUri, s.InstanceUri, s.PropertyUri, label));

        // The event hub template and the partition key template are validated separately, and each
        // error is prefixed with the subscription label.
        foreach (var error in EgressDestinationTemplate.Validate(s.EventHubName))
        {
            advisories.Add($"{label}: {error}");
        }

        var tokenError = EgressDestinationTemplate.InstanceTokenError(s.Mode, s.EventHubName);
        if (tokenError is not null)
        {
            advisories.Add($"{label}: {tokenError}");
        }

        foreach (var error in EgressDestinationTemplate.Validate(s.PartitionKey))
        {
            advisories.Add($"{label}: {error}");
        }

        return advisories;
    }
}
