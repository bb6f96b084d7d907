using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Connect.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.Aveva.Historian;

/// <summary>
/// The AVEVA Historian connector's plugin module - the <see cref="IConnectorPluginModule"/>
/// the plugin host discovers at runtime. Exposes <c>"Aveva.Historian"</c> as a connector
/// adapter type so the connector lifecycle can construct an AVEVA Historian connection by name.
/// Registered under the stable plugin id <c>selravo.connector.aveva.historian</c>: renaming
/// the id would orphan existing plugin-registry rows, so it is held fixed.
/// </summary>
public sealed class AvevaHistorianPluginModule : IConnectorPluginModule,
    ITestablePlugin<IConnectorPluginContext>, IPreviewablePlugin<IConnectorPluginContext>
{
    /// <summary>The connector adapter type this module provides.</summary>
    public string TypeName => "Aveva.Historian";

    /// <summary>Human-readable name shown in the connector type picker.</summary>
    public string DisplayName => "AVEVA Historian";

    /// <summary>Unmerged card-grid sub-description for the builder type picker (P18.61).</summary>
    public string Description =>
        "Bridges an AVEVA Historian (formerly Wonderware Historian): browses its tags and republishes " +
        "them to Atlas - historical values plus polled current-value reads against the Runtime SQL Server database.";

    /// <summary>Builder type-picker category (P18.61).</summary>
    public string Category => "Industrial";

    /// <summary>
    /// The P13.11 connect - a live SQL Server probe against the saved metadata with NO
    /// published binding. Unusually, this connector's main init never throws: <c>Connect</c> and
    /// <c>Subscribe</c> wrap the SqlClient calls in a <c>catch</c> and fault the connection
    /// cards rather than failing the JOB, so the base class's job-failure handling alone would
    /// let a wrong Server pass. <c>TestAsync</c> therefore calls the probe DIRECTLY and surfaces
    /// its result - a server/login/database failure is REPORTED, never thrown.
    /// </summary>
    public Task<PluginTestResult> TestAsync(IConnectorPluginContext context, CancellationToken cancellationToken) =>
        PluginProbe.BindAndRunAsync(() => CreateInstance(context), (probe, ct) => probe.TestAsync(ct), cancellationToken);

    /// <summary>
    /// P14.7.2 - the connector Preview backend: runs the instance's own
    /// <see cref="AvevaHistorianInstance.PreviewAsync"/> SQL browse query against the SAVED
    /// settings (no publish, no binding). SqlClient surfaces an unresolvable SQL Server host as
    /// a transient fault chain rather than a plain exception, so its classification override
    /// answers un-traceable failures with the HONEST "will not bind" verdict instead of
    /// "could not be checked".
    /// </summary>
    public Task<ConnectorPreviewResult> PreviewAsync(IConnectorPluginContext context, string? bindingPath, CancellationToken cancellationToken) =>
        PluginProbe.BindAndRunAsync(
            () => CreateInstance(context),
            (probe, ct) => probe.PreviewAsync(bindingPath, ct),
            ConnectorPreviewResult.WillNotBind,
            cancellationToken);

    /// <summary>
    /// P14.6.4: the ONE constructor pair <see cref="Create"/> and <see cref="TestAsync"/>
    /// share - bind the configured section to the typed options and build the instance.
    /// </summary>
    private static AvevaHistorianInstance CreateInstance(IConnectorPluginContext context)
    {
        // Binding and construction live here only, so a test probe, a preview probe and a
        // published connector all see the same options from the same section.
        var options = PluginSettings.BindSettings<AvevaHistorianOptions>(context.Section);
        // The logger is typed to the instance class rather than the module, so probe and
        // production log lines share one category.
        var logger = context.LoggerFactory.CreateLogger<AvevaHistorianInstance>();
        // Each call builds a fresh instance; nothing is cached on the module, so a probe never
        // shares a connection with a published connector.
        return new AvevaHistorianInstance(context, options, logger);
    }

    /// <summary>Builds an AVEVA Historian connector for a named controller instance.</summary>
    public IConnectorPlugin Create(IConnectorPluginContext context) =>
        CreateInstance(context);
}
