/*
 * Exposes the PI System connector to the plugin host, where creating, testing and previewing all
 * build a fresh instance through one private factory. Test and preview pass that factory and the
 * operation to run to PluginProbe.BindAndRunAsync, and preview also passes
 * ConnectorPreviewResult.WillNotBind. Each call binds its own settings, logger and HTTP client, so
 * calls share no state.
 */
using Microsoft.Extensions.Logging;
using Selravo.Connect.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.Aveva.PiSystem;

/// <summary>
/// Plugin module for the PI System connector, identified by its <see cref="TypeName"/>. Creates a
/// <see cref="PiSystemInstance"/> per configured instance.
/// </summary>
public sealed class PiSystemPluginModule : IConnectorPluginModule, ITestablePlugin<IConnectorPluginContext>, IPreviewablePlugin<IConnectorPluginContext>
{
    /// <inheritdoc />
    public string TypeName => "Aveva.PiSystem";

    /// <inheritdoc />
    public string DisplayName => "AVEVA PI System";

    /// <inheritdoc />
    public string Description =>
        "Reads an AVEVA PI System via PI Web API (REST/HTTPS) and republishes its PI Points to Atlas "
        + "- historical values on demand and live values pushed as PI records them.";

    /// <inheritdoc />
    public string Category => "Industrial";

    /// <inheritdoc />
    public Task<PluginTestResult> TestAsync(IConnectorPluginContext context,
        CancellationToken cancellationToken)
        => PluginProbe.BindAndRunAsync(() => CreateInstance(context),
            static (probe, ct) => probe.TestAsync(ct), cancellationToken);

    /// <inheritdoc />
    public Task<ConnectorPreviewResult> PreviewAsync(IConnectorPluginContext context,
        string bindingPath, CancellationToken cancellationToken)
        => PluginProbe.BindAndRunAsync(() => CreateInstance(context),
            (probe, ct) => probe.PreviewAsync(bindingPath, ct),
            ConnectorPreviewResult.WillNotBind,
            cancellationToken);

    /// <inheritdoc />
    public IConnectorPlugin Create(IConnectorPluginContext context) => CreateInstance(context);

    /// <summary>
    /// Builds in dependency order: the settings come first because the client and the instance are
    /// both built from them.
    /// </summary>
    private static PiSystemInstance CreateInstance(IConnectorPluginContext context)
    {
        // The same bound options object goes to both the HTTP client and the instance.
        var settings = PluginSettings.BindSettings<PiSystemOptions>(context.Section);
        var logger = context.LoggerFactory.CreateLogger<PiSystemInstance>();
        // The logger is created under the PiSystemInstance category and shared with the client;
        // the instance sees the client only through IPiWebApiClient.
        IPiWebApiClient client = new PiWebApiHttpClient(settings, logger);
        return new PiSystemInstance(context, settings, client, logger);
    }
}
