using Selravo.Connect.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.Sql.Core;

/// <summary>
/// Abstract DLL entry point for every SQL connector plugin. Each per-vendor DLL implements this
/// with a concrete <see cref="ISqlDialect"/>.
/// </summary>
public abstract class SqlConnectorPluginModule : IConnectorPluginModule, ITestablePlugin<IConnectorPluginContext>
{
    /// <summary>
    /// Runs the probe against a freshly built instance, so a test uses the same binding and dialect
    /// path as Create.
    /// </summary>
    public Task<PluginTestResult> TestAsync(IConnectorPluginContext context, CancellationToken cancellationToken)
        => PluginProbe.BindAndRunAsync(
            () => CreateInstance(context),
            (probe, ct) => probe.TestAsync(ct),
            cancellationToken);

    public IConnectorPlugin Create(IConnectorPluginContext context) => CreateInstance(context);

    /// <summary>
    /// Construct the connector instance for this dialect. Centralised here so the settings-type
    /// and constructor signatures are locked down: adding a new dialect adds one class, not a
    /// new copy of this boilerplate.
    /// </summary>
    private SqlConnectorInstance CreateInstance(IConnectorPluginContext context)
    {
        // Binding happens per call, so each created instance sees the section as it currently
        // stands.
        var options = PluginSettings.BindSettings<SqlConnectorOptions>(context.Section);
        var dialect = CreateDialect();
        // The category name includes TypeName, giving each dialect plugin its own logger category.
        var logger = context.LoggerFactory.CreateLogger($"Selravo.Connect.Sql.{TypeName}");
        return new SqlConnectorInstance(context, options, logger, dialect);
    }

    /// <summary>Per-instance factory — concrete plugin returns its dialect implementation.</summary>
    protected abstract ISqlDialect CreateDialect();

    public abstract string TypeName { get; }

    // Optional catalog metadata.
    public virtual string? DisplayName => null;
    public virtual string? Description => null;
    /// <summary>
    /// Non-null default; dialect plugins override only to place themselves elsewhere in the
    /// catalog.
    /// </summary>
    public virtual string? Category => "Database";
    public virtual string? DocsUrl => null;
}
