using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Connect.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.SelriTra.Historian;

/// <summary>
/// Plugin module. <see cref="Create"/> binds
/// <see cref="IConnectorPluginContext.Section"/> into a per-instance
/// <see cref="CanaryOptions"/> and constructs a <see cref="CanaryInstance"/> against it — no
/// process-global mutable static, so two bindings (and a settings save) never share state.
/// </summary>
/// <remarks>
/// <see cref="TestAsync"/> implements <see cref="ITestablePlugin{TContext}"/> to
/// prove a Canary Historian is reachable with the configured settings.
/// </remarks>
public sealed class CanaryPluginModule : IConnectorPluginModule, ITestablePlugin<IConnectorPluginContext>, IPreviewablePlugin<IConnectorPluginContext>
{
    /// <inheritdoc />
    public string TypeName => "SelriTra.Historian";

    /// <inheritdoc />
    public string DisplayName => "Canary Historian";

    /// <inheritdoc />
    public string Description =>
        "Bridges a Canary Historian (SelriTra): browses its tags and republishes them to Atlas - historical values plus realtime live-data subscriptions.";

    /// <inheritdoc />
    public string Category => "Industrial";

    /// <summary>
    /// Probes a Canary instance with the configured connection settings, built from a fresh
    /// instance bound to the context.
    /// </summary>
    public Task<PluginTestResult> TestAsync(IConnectorPluginContext context, CancellationToken cancellationToken) =>
        PluginProbe.BindAndRunAsync(
            () => CreateInstance(context),
            (probe, ct) => probe.TestAsync(ct),
            cancellationToken);

    /// <inheritdoc />
    public Task<ConnectorPreviewResult> PreviewAsync(IConnectorPluginContext context, string bindingPath, CancellationToken cancellationToken) =>
        PluginProbe.BindAndRunAsync(
            () => CreateInstance(context),
            (probe, ct) => probe.PreviewAsync(bindingPath, ct),
            ConnectorPreviewResult.WillNotBind,
            cancellationToken);

    /// <inheritdoc />
    public IConnectorPlugin Create(IConnectorPluginContext context)
    {
        // Delegates to the same factory the probes use so a running binding and a test probe are
        // constructed identically.
        return CreateInstance(context);
    }

    /// <summary>
    /// Binds the context's <see cref="IConnectorPluginContext.Section"/> into a fresh
    /// <see cref="CanaryOptions"/> and constructs a <see cref="CanaryInstance"/> with the context
    /// and a logger from its logger factory.
    /// </summary>
    private static CanaryInstance CreateInstance(IConnectorPluginContext context)
    {
        // Settings are re-bound from the section on every call, so a test or preview reflects the
        // current saved configuration rather than whatever a running instance bound earlier.
        CanaryOptions settings = PluginSettings.BindSettings<CanaryOptions>(context.Section);
        ILogger<CanaryInstance> logger = context.LoggerFactory.CreateLogger<CanaryInstance>();
        // Each call builds fresh settings and a fresh instance, so Create, TestAsync and
        // PreviewAsync never share a CanaryInstance or mutate one another's options.
        return new CanaryInstance(context, settings, logger);
    }
}
