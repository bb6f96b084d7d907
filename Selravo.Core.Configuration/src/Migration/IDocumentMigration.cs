using System.Text.Json.Nodes;

namespace Selravo.Core.Configuration.Migration;

/// <summary>
/// One idempotent step of a <b>host-owned</b> document's migration. The
/// framework owns the migrator and this contract; each host supplies its own
/// steps and its own
/// <see cref="IVersionedDocument.FileName"/> + <see cref="IVersionedDocument.ShippedVersion"/>.
/// </summary>
public interface IDocumentMigration
{
    /// <summary>The file's basename (e.g. <c>settings.config</c>) or wire resource name.</summary>
    string TargetConfigFile { get; }

    /// <summary>
    /// The version this step <b>takes the document to</b>.
    /// </summary>
    SemVer Version { get; }

    /// <summary>
    /// Transforms the document root (if needed) and returns it, <b>with the
    /// document stamped to <see cref="Version"/></b>.
    /// </summary>
    JsonObject Up(JsonObject root, IMigrationContext ctx);
}
