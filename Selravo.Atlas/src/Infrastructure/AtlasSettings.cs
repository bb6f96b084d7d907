using System.Text.Json.Nodes;
using Selravo.Core.Agent;
using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Atlas.Infrastructure;

/// <summary>
/// The migration for the whole Atlas process's <c>settings.config</c>.
/// Used by <see cref="AtlasSettingsFile.Ensure(string,string,string)"/> to carry an existing file
/// forward to the current version.
/// </summary>
public sealed class AtlasSettings : Selravo.Core.Configuration.Migration.IDocumentMigration
{
    /// <summary>
    /// Both the settings directory path and this migration's target resolve through the same
    /// constant, so renaming the file cannot split them apart.
    /// </summary>
    public string TargetConfigFile => AtlasSettingsFile.FileName;

    public SemVer Version => new SemVer(2, 0, 0);

    public JsonObject Up(JsonObject root, IMigrationContext ctx)
    {
        // The fold runs first, so the defaults below and the completion step see the reshaped
        // `Pulse` section.
        root = AuthUnderPulse.Fold(root);

        // The flat-within-Pulse sections ride inside `Pulse`. Only when the section is present:
        // this step leaves a file without the section untouched.
        ConfigurationTopUp.FillWhenPresent(AgentSectionDefaults.For(GageSectionPaths.UnderPulse), root, "Pulse");

        // The returned object, not the argument, is the migrated document.
        return PulseObjectCompletion.Fill(root, "Atlas");
    }
}
