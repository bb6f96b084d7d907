using System.Text.Json.Nodes;
using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Starter.Config.Migration;

/// <summary>
/// services.config v0 → v1: the id-keyed <c>stacks</c> and <c>services</c> containers. A document
/// lacking either gets it empty; everything else is left as it is.
/// </summary>
public sealed class ServicesV1Step : IDocumentMigration
{
    public string TargetConfigFile => ServicesMigrations.ConfigFile;

    public SemVer Version => new(1, 0, 0);

    public JsonObject Up(JsonObject root, IMigrationContext ctx)
    {
        if (root[DocumentProjection.StacksKey] is not JsonObject)
            root[DocumentProjection.StacksKey] = new JsonObject();
        if (root[DocumentProjection.ServicesKey] is not JsonObject)
            root[DocumentProjection.ServicesKey] = new JsonObject();
        return root;
    }
}
