using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Connect.Abstractions;
using Selravo.Core.Auth;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.Selravo.Historian;

/// <summary>
/// The Selravo Historian connector package. The persisted config carries the auth-mode selector
/// (<c>Auth:Mode</c>) and its credential subfields, which are bound at instance creation
/// (see <see cref="BindOptions"/>).
/// </summary>
public sealed class HistorianPluginModule : IConnectorPluginModule, ITestablePlugin<IConnectorPluginContext>
{
    // Auth sub-record key. The discriminator is hand-read via the shared ConfigurationText.Of;
    // the remaining fields bind through PluginSettings.BindSettings<HistorianOptions>().
    private const string ModeKey = "Auth:Mode";

    public string TypeName => "Selravo.Historian";

    public string DisplayName => "Selravo Historian";

    public string Description => "Bridges a Selravo Historian: browses its tags and republishes them to Atlas as datasources - historical values plus realtime updates.";

    public string Category => "Industrial";

    /// <summary>
    /// The probe builds a throwaway instance through the same path as Create, so a test sees the
    /// same binding and mode handling as a live connector.
    /// </summary>
    public Task<PluginTestResult> TestAsync(IConnectorPluginContext context, CancellationToken cancellationToken)
        => PluginProbe.BindAndRunAsync(
            () => CreateInstance(context),
            (probe, ct) => probe.TestAsync(ct),
            cancellationToken);

    public IConnectorPlugin Create(IConnectorPluginContext context) => CreateInstance(context);

    private static HistorianInstance CreateInstance(IConnectorPluginContext context)
    {
        // Options are bound before the mode check, so a binding failure surfaces ahead of any
        // auth-mode warning.
        var options = BindOptions(context.Section);
        var logger = context.LoggerFactory.CreateLogger<HistorianInstance>();
        // Surface a misspelled/unrecognised Auth:Mode at plugin load (once).
        _ = StoredConnectionAuthMode.Read(ConfigurationText.Of(context.Section, ModeKey), "connector.config", "connectors:" + context.Id + ":config:Auth", logger);
        return new HistorianInstance(context, options, logger);
    }

    // Binds the connector section and resolves the auth mode from Auth:Mode. Exposed as
    // `internal` so the test suite can pin the binding behaviour.
    internal static HistorianOptions BindOptions(IConfiguration section)
    {
        // BindSettings may leave Auth null when the section has no Auth subtree; the next line
        // guarantees a non-null record before Mode is written.
        var options = PluginSettings.BindSettings<HistorianOptions>(section);
        options.Auth ??= new HistorianAuthOptions();
        // The mode always comes from this hand read, replacing whatever value binding assigned to
        // Auth.Mode.
        options.Auth.Mode = StoredConnectionAuthMode.Parse(ConfigurationText.Of(section, ModeKey));
        return options;
    }
}
