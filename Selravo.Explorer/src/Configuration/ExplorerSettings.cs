using System.Text.Json.Nodes;

using Selravo.Core.Agent;
using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Explorer.Configuration;

/// <summary>
/// The <c>settings.config</c> version 2.0.0 step: folds the authentication section under
/// the pulse section, fills the pulse agent sections that are present, and completes the
/// pulse object.
/// </summary>
public sealed class ExplorerSettings : IDocumentMigration
{
    public string TargetConfigFile => "settings.config";

    public SemVer Version => new(2, 0, 0);

    public JsonObject Up(JsonObject root, IMigrationContext ctx)
    {
        // The fold runs first so the agent defaults below are filled into sections already under
        // the pulse section.
        root = AuthUnderPulse.Fold(root);

        // Only agent sections that are already present get defaults; absent ones are not created
        // here.
        ConfigurationTopUp.FillWhenPresent(AgentSectionDefaults.For(GageSectionPaths.UnderPulse), root, "Pulse");

        return PulseObjectCompletion.Fill(root, "Explorer");
    }
}
