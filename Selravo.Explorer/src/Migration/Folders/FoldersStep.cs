/*
 * Upgrades folders.config to version 2.0.0 by turning a legacy array of folders with integer ids
 * into an object keyed by newly minted string ids. Up first gives each usable entry a new id and
 * reports each old-to-new pair to the migration context. A second pass then rewrites parent links
 * through that map, so a child may come before its parent in the array.
 */
using System.Text.Json.Nodes;
using Selravo.Core.Configuration.Migration;
using Selravo.Explorer.Migration.Sources;

namespace Selravo.Explorer.Migration.Folders;

internal sealed class FoldersStep : IDocumentMigration
{
    private readonly Func<string> _folderIdFactory;

    public FoldersStep() : this(FolderId.New)
    {
    }

    /// <summary>
    /// Any id source can be passed here; the parameterless constructor uses FolderId.New.
    /// </summary>
    public FoldersStep(Func<string> folderIdFactory)
    {
        _folderIdFactory = folderIdFactory;
    }

    public string TargetConfigFile => "folders.config";
    public SemVer Version => new(2, 0, 0);

    public JsonObject Up(JsonObject root, IMigrationContext ctx)
    {
        // A folders object means the data is already keyed by id, so it is returned as a copy with
        // only the version stamped and no ids changed.
        if (root["folders"] is JsonObject)
        {
            var stamped = JsonNode.Parse(root.ToJsonString()).AsObject();
            stamped["version"] = "2.0.0";
            return stamped;
        }

        var folders = root["folders"] as JsonArray ?? new JsonArray();

        var assigned = new HashSet<string>(StringComparer.Ordinal);
        var remap = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var node in folders)
        {
            if (node is not JsonObject entry)
            {
                continue;
            }

            var idNode = entry["id"];
            if (idNode is null)
            {
                continue;
            }

            var oldId = idNode.GetValue<int>().ToString();
            var newId = NextUniqueId(assigned);
            remap[oldId] = newId;
            ctx.RecordRemap(TargetConfigFile, oldId, newId);
        }

        // Only parentId and name are carried over; other entry fields and other root keys are
        // dropped.
        var newFolders = new JsonObject();
        foreach (var node in folders)
        {
            if (node is not JsonObject entry)
            {
                continue;
            }

            var idNode = entry["id"];
            if (idNode is null)
            {
                continue;
            }

            var oldId = idNode.GetValue<int>().ToString();
            if (!remap.TryGetValue(oldId, out var newId))
            {
                continue;
            }

            string? newParentId = null;
            var parentNode = entry["parentId"];
            // A parent that is missing, is not a number, or is not among the remapped ids becomes
            // null, which puts the folder at the root. For example, parentId 7 with no folder 7
            // gives null, while parentId 1 pointing at a folder remapped to a new id gives that
            // new id.
            if (parentNode is not null && parentNode.GetValueKind() == System.Text.Json.JsonValueKind.Number)
            {
                var oldParentId = parentNode.GetValue<int>().ToString();
                newParentId = remap.TryGetValue(oldParentId, out var mapped) ? mapped : null;
            }

            var name = entry["name"]?.GetValue<string>();

            newFolders[newId] = new JsonObject
            {
                ["parentId"] = newParentId,
                ["name"] = name,
            };
        }

        return new JsonObject
        {
            ["version"] = "2.0.0",
            ["folders"] = newFolders,
        };
    }

    /// <summary>
    /// Tries the factory up to 100 times and throws if every result collides with an id already
    /// issued in this run.
    /// </summary>
    private string NextUniqueId(HashSet<string> assigned)
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            var candidate = _folderIdFactory();
            if (assigned.Add(candidate))
            {
                return candidate;
            }
        }
        throw new InvalidOperationException("Could not generate a unique folder id after 100 attempts.");
    }
}
