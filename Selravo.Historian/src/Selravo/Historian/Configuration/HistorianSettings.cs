using System.Text.Json.Nodes;

using Selravo.Core.Agent;
using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Migration;


namespace Selravo.Historian.Configuration;


/// <summary>
/// Migrates the Historian <c>settings.config</c> to version <c>2.0.0</c>.
///
/// Folds the authentication settings under Pulse, adds a disabled <c>PGWire</c> section where it is missing,
/// fills the agent section defaults under an existing <c>Pulse</c> object and completes the Pulse object for the Historian.
/// </summary>
public sealed class HistorianSettings : IDocumentMigration
{
    public string TargetConfigFile => "settings.config";

    public SemVer Version => new SemVer(2, 0, 0);


    public JsonObject Up(
        JsonObject root,
        IMigrationContext ctx
    )
    {
        // Every later step works on the object the fold returns, not on root.
        JsonObject result = Selravo.Core.Configuration.Migration.AuthUnderPulse.Fold(root);

        // Cloned on each run so the shared static template is never attached to, or altered
        // through, a migrated document.
        ConfigurationTopUp.Fill(
            (JsonObject)PGWireDefaults.DeepClone(),
            result
        );

        // Acts only when a Pulse section already exists, so a document without one gets no agent
        // defaults here.
        ConfigurationTopUp.FillWhenPresent(
            AgentSectionDefaults.For(GageSectionPaths.UnderPulse),
            result,
            "Pulse"
        );

        return PulseObjectCompletion.Fill(
            result,
            "Historian"
        );
    }

    private static readonly JsonObject PGWireDefaults =
       new()
       {
           ["PGWire"] = new JsonObject
           {
               ["Enabled"] = false,
               ["Port"] = 5432,
               ["Username"] = "",
               ["Password"] = "",
           }
       };
}
