using System.Text.Json.Nodes;
using Selravo.Core.Agent;
using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Collector.Configuration;

/// <summary>
/// settings.config's 2.0.0 migration: folds the auth settings under the pulse block, tops up the pulse
/// section's defaults where the section is present, and completes the pulse object for the collector.
/// </summary>
public sealed class CollectorSettings : IDocumentMigration
{
    /// <inheritdoc />
    public string TargetConfigFile => "settings.config";

    /// <inheritdoc />
    public SemVer Version => new(2, 0, 0);

    /// <inheritdoc />
    public JsonObject Up(JsonObject root, IMigrationContext ctx)
    {
        // Auth is folded first so the top-up and completion below work on the pulse block that
        // already holds it.
        root = AuthUnderPulse.Fold(root);
        // Defaults are added only where the Pulse section already exists; a missing section is not
        // created here.
        ConfigurationTopUp.FillWhenPresent(AgentSectionDefaults.For(GageSectionPaths.UnderPulse), root, "Pulse");
        return PulseObjectCompletion.Fill(root, "Collector");
    }
}
