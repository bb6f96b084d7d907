using System.Text.Json.Nodes;
using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Pulse.Configuration;

/// <summary>
/// Pulse's <c>settings.config</c> migration — version 2.0.0, leaving the document unchanged. Pulse is
/// the identity provider itself, so it has no Pulse connection section to fold; its own sections are
/// read where they stand.
/// </summary>
public sealed class PulseSettings : IDocumentMigration
{
    /// <inheritdoc />
    public string TargetConfigFile => PulseSettingsFile.FileName;

    /// <inheritdoc />
    public SemVer Version => new(2, 0, 0);

    /// <summary>
    /// Version 2.0.0 leaves the document as it is; returning the same instance means no changes are
    /// made.
    /// </summary>
    public JsonObject Up(JsonObject root, IMigrationContext ctx) => root;
}
