/*
 * Defines the settings that configure the OPC UA connector and the plugin module that builds
 * connector instances from them. Each setting carries attributes that give its group, display
 * name, order, description and, for some, a declared default. CreateInstance binds OpcUaOptions
 * from the context's configuration section, creates a logger, builds an OpcUaClient from the
 * options, logger and certificates path, and wraps all of them in an OpcUaInstance. Create and
 * TestAsync both go through CreateInstance, so a test probe is built the same way as a running
 * connector.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Opc.Ua;
using Opc.Ua.Configuration;
using Selravo.Connect.Abstractions;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Core.UI.Annotations;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Selravo.Connect.OPCFoundation.OpcUa;

/// <summary>
/// Configuration for the OPC UA connector.
/// </summary>
public sealed class OpcUaOptions : IConnectorSettings
{
    /// <summary>
    /// The Group attribute opens the Connection group, and later Display attributes join it by
    /// matching GroupName. Url starts as an empty string and is marked Required, so binding alone
    /// does not make it non-empty.
    /// </summary>
    [Group("Connection", Order = 0, Label = "Connection")]
    [Display(GroupName = "Connection", Name = "Server URL", Order = 1,
        Description = "The fully-qualified OPC UA endpoint URL.", Prompt = "e.g. opc.tcp://plc01.plant.local:4840")]
    [Required]
    public string Url { get; set; } = "";

    /// <summary>
    /// The DefaultValue is written as an unsigned literal to match the uint property. The
    /// initializer is still null, so the property does not hold 60000 unless the caller applies
    /// that attribute.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Session timeout (ms)", Order = 2,
        Description = "OPC UA session timeout in milliseconds. Default 60000.")]
    [DefaultValue(60_000u)]
    public uint? SessionTimeout { get; set; } = null;

    /// <summary>
    /// Stays null unless configured. Unlike SessionTimeout, it has no DefaultValue attribute; the
    /// 10000 appears only in the description text.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Keep-alive period (ms)", Order = 3,
        Description = "Interval between keep-alive probes to the server. Default 10000.")]
    public int? KeepAlivePeriod { get; set; } = null;

    /// <summary>
    /// Also null unless set, with 15000 mentioned only in the description.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Reconnect period (ms)", Order = 4,
        Description = "Maximum backoff between reconnect attempts. Default 15000.")]
    public int? ReconnectPeriodMaximum { get; set; } = null;

    /// <summary>
    /// Non-nullable, and the initializer matches its DefaultValue attribute, so an unset value
    /// binds as 8.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Browse depth", Order = 5,
        Description = "Maximum depth to browse under Objects for Variable nodes when building the catalog.")]
    [DefaultValue(8)]
    public int BrowseDepth { get; set; } = 8;

    // Authentication group
    [Group("Authentication", Order = 1, Label = "Authentication")]
    [Display(GroupName = "Authentication", Name = "Username", Order = 1,
        Description = "Username for the OPC UA server. Leave blank for anonymous.")]
    public string? Username { get; set; } = null;

    /// <summary>
    /// DataType.Password marks the value as a password field. The description says a blank entry
    /// keeps a previously stored secret.
    /// </summary>
    [Display(GroupName = "Authentication", Name = "Password", Order = 2,
        Description = "Password for the OPC UA server. Leave blank to keep the stored secret.")]
    [DataType(DataType.Password)]
    public string? Password { get; set; } = null;

    // Security group
    [Group("Security", Order = 2, Label = "Security")]
    [Display(GroupName = "Security", Name = "Security policy", Order = 1,
        Description = "Blank = None. One of: Basic256, Basic128Rsa15, Basic256Sha256, Aes128Sha256RsaOaep, Aes256Sha256RsaPss.")]
    public string? SecurityPolicy { get; set; } = null;

    /// <summary>
    /// Free text rather than an enum, so an unlisted value is not rejected by the settings type.
    /// </summary>
    [Display(GroupName = "Security", Name = "Security mode", Order = 2,
        Description = "Blank/None, Sign, or SignAndEncrypt. Ignored when the policy is None.")]
    public string? SecurityMode { get; set; } = null;

    /// <summary>
    /// The attribute declares true, but the property initializer is null, so an unset value stays
    /// null on the object.
    /// </summary>
    [Display(GroupName = "Security", Name = "Accept untrusted certificates", Order = 3,
        Description = "Auto-accept server certificates that don't chain to a trusted issuer. Default true (dev-friendly).")]
    [DefaultValue(true)]
    public bool? AutoAcceptUntrusted { get; set; } = null;

    // Certificate group
    [Group("Certificate", Order = 3, Label = "Certificate")]
    [Display(GroupName = "Certificate", Name = "Application subject", Order = 1,
        Description = "Subject name of this client's application certificate.",
        Prompt = "CN=Selravo Connector OPCUA, DC=selravo, DC=com")]
    public string? ApplicationSubjectName { get; set; } = null;

    /// <summary>
    /// All four store paths default to null here. Their descriptions give per-platform fallback
    /// directories that are shared by every OPC UA connector on the host.
    /// </summary>
    [Display(GroupName = "Certificate", Name = "Application store", Order = 2,
        Description = "Directory holding this client's certificate + private key. Default: on Windows the OPC Foundation "
                    + "machine store (%CommonApplicationData%\\OPC Foundation\\CertificateStores\\MachineDefault); elsewhere "
                    + "{Certificates}/opcua/pki/own, shared by every OPC UA connector on this host.")]
    public string? ApplicationStorePath { get; set; } = null;

    [Display(GroupName = "Certificate", Name = "Trusted issuer store", Order = 3,
        Description = "Directory of trusted Certificate Authority certificates. Default: on Windows the OPC Foundation "
                    + "machine store (%CommonApplicationData%\\OPC Foundation\\CertificateStores\\UA Certificate Authorities); "
                    + "elsewhere {Certificates}/opcua/pki/issuer, shared by every OPC UA connector on this host.")]
    public string? TrustedIssuerStorePath { get; set; } = null;

    [Display(GroupName = "Certificate", Name = "Trusted peer store", Order = 4,
        Description = "Directory of trusted peer (server/client) certificates. Default: on Windows the OPC Foundation "
                    + "machine store (%CommonApplicationData%\\OPC Foundation\\CertificateStores\\UA Applications); "
                    + "elsewhere {Certificates}/opcua/pki/trusted, shared by every OPC UA connector on this host.")]
    public string? TrustedPeerStorePath { get; set; } = null;

    [Display(GroupName = "Certificate", Name = "Rejected store", Order = 5,
        Description = "Directory where rejected certificates are placed. Default: on Windows the OPC Foundation "
                    + "machine store (%CommonApplicationData%\\OPC Foundation\\CertificateStores\\RejectedCertificates); "
                    + "elsewhere {Certificates}/opcua/pki/rejected, shared by every OPC UA connector on this host.")]
    public string? RejectedStorePath { get; set; } = null;

    // Behaviour group
    [Group("Behaviour", Order = 4, Label = "Behaviour")]
    [Display(GroupName = "Behaviour", Name = "Default lookback", Order = 1,
        Description = "History window used for a GetRange with no explicit time bound in its pushdown.")]
    [DefaultValue(typeof(System.TimeSpan), "01:00:00")]
    public System.TimeSpan DefaultLookback { get; set; } = System.TimeSpan.FromHours(1);

    /// <summary>
    /// Non-nullable with an initializer that matches its DefaultValue of 1000 ms.
    /// </summary>
    [Display(GroupName = "Behaviour", Name = "Publishing interval (ms)", Order = 2,
        Description = "Subscription publishing interval for realtime monitored items. Default 1000.")]
    [DefaultValue(1000)]
    public int PublishingInterval { get; set; } = 1000;
}

/// <summary>
/// The factory for the OPC UA connector type.
/// </summary>
public sealed class OpcUaPluginModule : IConnectorPluginModule, IPluginModule, ITestablePlugin<IConnectorPluginContext>
{
    /// <summary>
    /// Fixed identity and display strings reported by the module. TypeName is a dotted constant.
    /// </summary>
    public string TypeName => "OPCFoundation.OpcUa";
    public string DisplayName => "OPC UA";
    public string Description => "Connects to an OPC UA server, browses its address space for Variable nodes, and republishes them to Atlas - historical values via HistoryRead and realtime values via MonitoredItem subscriptions.";
    public string Category => "Industrial";

    /// <summary>
    /// The factory lambda defers instance creation to PluginProbe.BindAndRunAsync, which then calls
    /// the instance's TestAsync with the supplied token.
    /// </summary>
    public Task<PluginTestResult> TestAsync(IConnectorPluginContext context, CancellationToken cancellationToken) =>
        PluginProbe.BindAndRunAsync(() => CreateInstance(context), (probe, ct) => probe.TestAsync(ct), cancellationToken);

    public IConnectorPlugin Create(IConnectorPluginContext context) => CreateInstance(context);

    /// <summary>
    /// Options are bound first because both the client and the instance consume them. The same
    /// options object and logger are shared between the two.
    /// </summary>
    private static OpcUaInstance CreateInstance(IConnectorPluginContext context)
    {
        var options = PluginSettings.BindSettings<OpcUaOptions>(context.Section);
        var logger = context.LoggerFactory.CreateLogger<OpcUaInstance>();
        // Typed as the IOpcUaClient interface, so OpcUaInstance depends only on that contract.
        IOpcUaClient client = new OpcUaClient(options, logger, context.CertificatesPath);
        return new OpcUaInstance(context, options, client, logger);
    }
}
