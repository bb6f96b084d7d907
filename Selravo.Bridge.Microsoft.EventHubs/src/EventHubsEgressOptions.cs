using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Selravo.Bridge.Abstractions;
using Selravo.Core.UI.Annotations;

namespace Selravo.Bridge.Microsoft.EventHubs;

/// <summary>
/// Configuration for one Event Hubs egress instance - a namespace, its authentication, and the
/// set of subscriptions whose decoded Atlas value-hub rows it publishes as events.
/// </summary>
/// <remarks>
/// The host's option editor reads the <c>Group</c> attribute and the
/// <see cref="DisplayAttribute"/> Name/GroupName/Order; the <see cref="DefaultValueAttribute"/>s
/// state what an unconfigured instance does.
/// </remarks>
public sealed class EventHubsEgressOptions : IBridgeSettings
{
    /// <summary>
    /// How the instance authenticates to the namespace. The modes after
    /// <see cref="EventHubsAuthMode.ConnectionString"/> use Entra ID.
    /// </summary>
    [Group("Connection", Order = 0, Label = "Connection")]
    [Display(GroupName = "Connection", Name = "Authentication", Order = 1,
        Description = "ConnectionString (SAS), or an Entra ID mode: DefaultAzureCredential, ManagedIdentity, " +
                      "ClientSecret, or ClientCertificate. Prefer ManagedIdentity in Azure - it has no secret to leak.")]
    [DefaultValue(EventHubsAuthMode.ConnectionString)]
    public EventHubsAuthMode AuthMode { get; set; }

    /// <summary>
    /// Event Hubs namespace connection string - required for
    /// <see cref="EventHubsAuthMode.ConnectionString"/>.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Connection string", Order = 2,
        Description = "Event Hubs namespace connection string. Used only with ConnectionString " +
                      "authentication. A hub-scoped string (with EntityPath) also works, but pins " +
                      "every subscription to that one hub. Leave blank to keep the stored secret.",
        Prompt = "e.g. Endpoint=sb://ns.servicebus.windows.net/;SharedAccessKeyName=...;SharedAccessKey=...")]
    [DataType(DataType.Password)]
    public string ConnectionString { get; set; } = string.Empty;

    /// <summary>
    /// Fully-qualified namespace (<c>&lt;ns&gt;.servicebus.windows.net</c>) - used by every
    /// Entra ID mode and ignored by ConnectionString.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Namespace", Order = 3,
        Description = "Fully-qualified Event Hubs namespace. Required for all Entra ID authentication modes.",
        Prompt = "e.g. my-namespace.servicebus.windows.net")]
    public string? FullyQualifiedNamespace { get; set; }

    /// <summary>Entra ID tenant - required for <see cref="EventHubsAuthMode.ClientSecret"/>.</summary>
    [Display(GroupName = "Connection", Name = "Tenant ID", Order = 4,
        Description = "Entra ID tenant ID. Used by the ClientSecret and ClientCertificate modes.")]
    public string? TenantId { get; set; }

    /// <summary>Service-principal client ID.</summary>
    [Display(GroupName = "Connection", Name = "Client ID", Order = 5,
        Description = "Service-principal (application) ID. Used by the ClientSecret and ClientCertificate modes.")]
    public string? ClientId { get; set; }

    /// <summary>Service-principal secret - required for <see cref="EventHubsAuthMode.ClientSecret"/>.</summary>
    [Display(GroupName = "Connection", Name = "Client secret", Order = 6,
        Description = "Service-principal client secret. Used by the ClientSecret mode. " +
                      "Leave blank to keep the stored secret.")]
    [DataType(DataType.Password)]
    public string? ClientSecret { get; set; }

    /// <summary>
    /// Path to a PKCS#12/PFX certificate file - required for
    /// <see cref="EventHubsAuthMode.ClientCertificate"/>.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Client certificate path", Order = 7,
        Description = "Path to the service principal's PKCS#12/PFX certificate file. Used by the ClientCertificate mode.",
        Prompt = "e.g. /etc/selravo/certs/bridge-sp.pfx")]
    public string? ClientCertificatePath { get; set; }

    /// <summary>Password protecting <see cref="ClientCertificatePath"/>, when the file is protected.</summary>
    [Display(GroupName = "Connection", Name = "Client certificate password", Order = 8,
        Description = "Password for the certificate file, if it is protected. Leave blank to keep the stored secret.")]
    [DataType(DataType.Password)]
    public string? ClientCertificatePassword { get; set; }

    /// <summary>
    /// Client ID of a user-assigned managed identity - optional for
    /// <see cref="EventHubsAuthMode.ManagedIdentity"/> (the system-assigned identity is used
    /// when blank).
    /// </summary>
    [Display(GroupName = "Connection", Name = "Managed identity client ID", Order = 9,
        Description = "User-assigned managed-identity client ID. Leave blank to use the system-assigned identity.")]
    public string? ManagedIdentityClientId { get; set; }

    /// <summary>
    /// Namespace-connection fallback event hub - the hub for any subscription that does not
    /// set its own <see cref="EventHubsEgressSubscriptionOptions.EventHubName"/>. Optional for
    /// ConnectionString when the connection string is hub-scoped (<c>EntityPath</c>).
    /// </summary>
    [Display(GroupName = "Connection", Name = "Default event hub", Order = 10,
        Description = "Event hub used by subscriptions that do not set their own. Optional if the " +
                      "connection string is hub-scoped.",
        Prompt = "e.g. selravo-values")]
    public string? DefaultEventHubName { get; set; }

    /// <summary>
    /// Connect AMQP over WebSockets (port 443) instead of native AMQP over TCP (port 5671) -
    /// for networks where outbound 5671 is blocked.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Use WebSockets", Order = 12,
        Description = "Tunnel AMQP over WebSockets on port 443. Use when outbound port 5671 is blocked by a firewall.")]
    public bool UseWebSockets { get; set; }

    /// <summary>
    /// Upper bound on one batch send attempt.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Send timeout", Order = 11,
        Description = "Maximum time one batch send may take before it fails.")]
    [DefaultValue(typeof(TimeSpan), "00:00:30")]
    public TimeSpan SendTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Subscriptions this instance egresses, keyed by a caller-chosen name.</summary>
    [Group("Subscriptions", Order = 1, Label = "Subscriptions")]
    [Display(GroupName = "Subscriptions", Name = "Subscriptions", Order = 1,
        Description = "Atlas value-hub subscriptions this instance publishes, keyed by a name of your " +
                      "choice. Each subscription sends one event per decoded row.")]
    public IReadOnlyDictionary<string, EventHubsEgressSubscriptionOptions> Subscriptions { get; set; } =
        ReadOnlyDictionary<string, EventHubsEgressSubscriptionOptions>.Empty;
}
