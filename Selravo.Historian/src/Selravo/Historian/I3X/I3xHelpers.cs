using System.Text.Json;
using Selravo.Core.API.I3x;
using Selravo.Historian.I3X.DTOs;
using Selravo.Historian.Shared;

namespace Selravo.Historian.I3X;

/// <summary>
/// Helper functions for I3X API implementation.
/// </summary>
public static class I3xHelpers
{
    public const string SelravoNamespace = "https://historian.example/historian";

    // Object type IDs
    public const string DatasetTypeId = "Dataset";
    public const string FolderTypeId = "Folder";
    public const string TagTypeId = "Tag";

    // Relationship type IDs
    public const string HasParentRelationship = "HasParent";
    public const string HasChildrenRelationship = "HasChildren";
    public const string HasComponentRelationship = "HasComponent";
    public const string ComponentOfRelationship = "ComponentOf";

    // Element ID formats
    public const string DatasetIdPrefix = "urn:historian:i3x:dataset:";
    public const string FolderIdPrefix = "urn:historian:i3x:folder:";
    public const string TagIdPrefix = "urn:historian:i3x:tag:";
    public const string RootParentId = "/";

    /// <summary>
    /// Derives the virtual folder elementIds implied by a tag name — every '/' separated
    /// prefix of it, root-most first. alarm/high/setpoint gives [alarm, alarm/high]; a tag
    /// name with no separator has none.
    /// </summary>
    public static List<string> GetFolderPaths(string tagName) => tagName.Split('/') is var segments && segments.Length > 1
        ? Enumerable.Range(1, segments.Length - 1).Select(i => string.Join("/", segments.Take(i))).ToList()
        : new List<string>();

    /// <summary>
    /// The direct parent of a folder or tag element within a dataset: the folder one '/'
    /// level up, or the dataset when the path has no separator.
    /// </summary>
    public static string GetParentElementIdOrNull(string dataset, string path)
    {
        // Only null or empty paths get no parent. Callers in this file fall back to the dataset ID
        // with ??.
        if (string.IsNullOrEmpty(path))
            return null;
        var slash = path.LastIndexOf('/');
        // With dataset plant, "alarm/high/setpoint" gives
        // urn:historian:i3x:folder:plant:alarm/high, and "alarm" gives
        // urn:historian:i3x:dataset:plant.
        return slash < 0 ? CreateDatasetElementId(dataset) : CreateFolderElementId(dataset, path.Substring(0, slash));
    }

    /// <summary>
    /// The leaf name of a path — the text after its last '/', or the whole path when there is none.
    /// </summary>
    public static string GetDisplayName(string path)
    {
        // A path ending in '/' yields an empty display name.
        var slash = path.LastIndexOf('/');
        return slash < 0 ? path : path.Substring(slash + 1);
    }

    /// <summary>
    /// Determines object type from element ID.
    /// </summary>
    public static string DetermineObjectType(string elementId)
    {
        // No prefix is a prefix of another, so check order does not matter. Ordinal matching keeps
        // culture out of it. Any other ID gives null.
        if (elementId.StartsWith(DatasetIdPrefix, StringComparison.Ordinal))
            return DatasetTypeId;
        if (elementId.StartsWith(FolderIdPrefix, StringComparison.Ordinal))
            return FolderTypeId;
        if (elementId.StartsWith(TagIdPrefix, StringComparison.Ordinal))
            return TagTypeId;
        return null; // Unknown type
    }

    /// <summary>
    /// Parses tag element ID into dataset and tagname components.
    /// Expected format: "urn:historian:i3x:tag:{dataset}:{tagname}".
    /// Returns null when the ID does not split into dataset and a non-empty tagname,
    /// so malformed IDs resolve as not found instead of querying with a garbage name.
    /// </summary>
    public static (string Dataset, string Tagname)? ParseElementId(string elementId) => ParseQualified(elementId, TagIdPrefix);

    /// <summary>
    /// Parses folder element ID into dataset and folder path components.
    /// Expected format: "urn:historian:i3x:folder:{dataset}:{path}".
    /// Returns null when the ID does not split into dataset and a non-empty path.
    /// </summary>
    public static (string dataset, string path)? ParseFolderElementId(string elementId) => ParseQualified(elementId, FolderIdPrefix);

    private static (string dataset, string item)? ParseQualified(string elementId, string prefix)
    {
        if (!elementId.StartsWith(prefix, StringComparison.Ordinal))
            return null;
        var rest = elementId.Substring(prefix.Length);
        // The split is at the first colon, so the dataset can hold no ':' but the item can. For
        // example, "...tag:plant:a:b" gives ("plant", "a:b").
        var colon = rest.IndexOf(':');
        // colon at 0 means an empty dataset, and colon at the end means an empty item. Both are
        // rejected.
        if (colon <= 0 || colon >= rest.Length - 1)
            return null;
        return (rest.Substring(0, colon), rest.Substring(colon + 1));
    }

    /// <summary>
    /// Creates a tag element ID from dataset and tagname.
    /// </summary>
    public static string CreateElementId(string dataset, string tagname)
    {
        // This parses back to the same pair only when the dataset has no ':' and the tagname is
        // non-empty.
        return $"{TagIdPrefix}{dataset}:{tagname}";
    }

    public static string CreateDatasetElementId(string dataset)
    {
        return $"{DatasetIdPrefix}{dataset}";
    }

    public static string CreateFolderElementId(string dataset, string path)
    {
        return $"{FolderIdPrefix}{dataset}:{path}";
    }

    /// <summary>
    /// Formats a timestamp as ISO 8601 with millisecond precision in UTC: the I3X wire form
    /// shared by read-time values and change events.
    /// </summary>
    public static string FormatTimestamp(DateTime timestamp)
    {
        // DateTime.ToUniversalTime treats DateTimeKind.Unspecified as local time and shifts it.
        return I3xTimestamp.Format(timestamp.ToUniversalTime());
    }

    /// <summary>
    /// A tag value as the I3X VQT the wire guide defines: the tag's value with its quality
    /// from the OPC DA code, timestamp in ISO 8601 milliseconds UTC.
    /// </summary>
    public static ValueQualityTimestamp ToVQT(TVQ tvq)
    {
        var (value, quality) = I3xQuality.Pair(tvq.Value, I3xQuality.FromOpc(tvq.Quality));
        return new ValueQualityTimestamp { Value = value, Quality = quality, Timestamp = FormatTimestamp(tvq.Timestamp) };
    }

    /// <summary>
    /// A tag value as the I3X VQT, with its timestamp clamped into the queried range: a
    /// sample whose own timestamp precedes the range start (a slotted query's
    /// start-entry) carries that timestamp forward, staying inside the range
    /// rather than dating out of it.
    /// </summary>
    public static ValueQualityTimestamp ToVQT(TVQ tvq, DateTime rangeStartUtc)
    {
        var (value, quality) = I3xQuality.Pair(tvq.Value, I3xQuality.FromOpc(tvq.Quality));
        // DateTime comparison ignores Kind, so rangeStartUtc must already be UTC to be compared
        // with this value.
        var timestamp = tvq.Timestamp.ToUniversalTime();
        if (timestamp < rangeStartUtc)
            timestamp = rangeStartUtc;
        return new ValueQualityTimestamp { Value = value, Quality = quality, Timestamp = FormatTimestamp(timestamp) };
    }

    /// <summary>
    /// The placeholder VQT for a tag with no recorded value or no change in a change event —
    /// GoodNoData as the spec defines, in place of a silently dropped entry.
    /// </summary>
    public static ValueQualityTimestamp GoodNoDataVqt(DateTime timestamp)
    {
        // The timestamp goes through the same UTC conversion as real samples.
        return new ValueQualityTimestamp { Value = null, Quality = "GoodNoData", Timestamp = FormatTimestamp(timestamp) };
    }

    /// <summary>
    /// Builds specific "not found" reason for an element.
    /// Parses element ID and checks what specifically doesn't exist.
    /// </summary>
    public static string BuildNotFoundReason(string elementId, HashSet<string> datasetNames)
    {
        // Dataset IDs are reported missing without consulting datasetNames. The set is only
        // checked for tag and folder IDs.
        if (elementId.StartsWith(DatasetIdPrefix, StringComparison.Ordinal))
        {
            var datasetName = elementId.Substring(DatasetIdPrefix.Length);
            return $"Dataset '{datasetName}' does not exist";
        }

        // The prefixes are distinct, so at most one parse succeeds.
        var parsed = ParseElementId(elementId) ?? ParseFolderElementId(elementId);
        if (parsed == null)
            return $"Element '{elementId}' does not exist";

        var dataset = parsed.Value.Item1;
        if (!datasetNames.Contains(dataset))
            return $"Dataset '{dataset}' does not exist";

        // Item2 is the tagname or the folder path, whichever parse matched.
        return $"Tag or folder '{parsed.Value.Item2}' does not exist in dataset '{dataset}'";
    }

    /// <summary>
    /// Returns the Dataset object type: the root container for tags, virtual and faithful to
    /// the dataset boundary Selravo enforces — tags form one namespace per dataset and no tag
    /// path spans datasets.
    /// </summary>
    public static ObjectType GetDatasetObjectType()
    {
        // ElementId equals DatasetTypeId, the same value DetermineObjectType returns and instances
        // carry as TypeElementId.
        return new ObjectType
        {
            ElementId = DatasetTypeId,
            DisplayName = DatasetTypeId,
            NamespaceUri = SelravoNamespace,
            SourceTypeId = DatasetTypeId,
            Version = "1.0.0",
            Schema = ContainerSchema(
                "Root container for tags. Datasets provide organizational grouping.")
        };
    }

    /// <summary>
    /// Returns the Folder object type: a virtual directory derived from '/' characters in tag
    /// names, faithful to the path notation the writer API uses.
    /// </summary>
    public static ObjectType GetFolderObjectType()
    {
        return new ObjectType
        {
            ElementId = FolderTypeId,
            DisplayName = FolderTypeId,
            NamespaceUri = SelravoNamespace,
            SourceTypeId = FolderTypeId,
            Version = "1.0.0",
            Schema = ContainerSchema(
                "Virtual directory derived from the '/' separated segments of a tag name. " +
                "A folder organizes the objects under it.")
        };
    }

    /// <summary>
    /// The JSON Schema for a virtual container type: a generic object with a type description.
    /// Dataset and folder values equal their element IDs by spec.
    /// </summary>
    private static object ContainerSchema(string description)
    {
        // The lowercase members serialize as the schema keys description and type.
        return new { description, type = "object" };
    }

    /// <summary>
    /// Returns the Tag object type: one Selravo.Historian tag, its value read as the I3X VQT.
    /// </summary>
    public static ObjectType GetTagObjectType()
    {
        // The type list includes null because a VQT value can be null, as in GoodNoDataVqt.
        return new ObjectType
        {
            ElementId = TagTypeId,
            DisplayName = TagTypeId,
            NamespaceUri = SelravoNamespace,
            SourceTypeId = TagTypeId,
            Version = "1.0.0",
            Schema = new
            {
                description = "A tag's scalar value; its JSON type follows the tag's configured data type.",
                type = new[] { "number", "string", "boolean", "null" }
            }
        };
    }

    /// <summary>
    /// Returns all object types (hardcoded for Selravo.Historian).
    /// </summary>
    public static List<ObjectType> GetAllObjectTypes()
    {
        return new List<ObjectType>
        {
            GetDatasetObjectType(),
            GetFolderObjectType(),
            GetTagObjectType()
        };
    }

    /// <summary>
    /// Returns HasParent relationship type.
    /// </summary>
    public static RelationshipType GetHasParentRelationshipType()
    {
        // Reverse pairs must name each other: HasParent with HasChildren, HasComponent with
        // ComponentOf.
        return new RelationshipType
        {
            ElementId = HasParentRelationship,
            DisplayName = "Has Parent",
            NamespaceUri = SelravoNamespace,
            RelationshipId = HasParentRelationship,
            ReverseOf = HasChildrenRelationship
        };
    }

    /// <summary>
    /// Returns HasChildren relationship type.
    /// </summary>
    public static RelationshipType GetHasChildrenRelationshipType()
    {
        return new RelationshipType
        {
            ElementId = HasChildrenRelationship,
            DisplayName = "Has Children",
            NamespaceUri = SelravoNamespace,
            RelationshipId = HasChildrenRelationship,
            ReverseOf = HasParentRelationship
        };
    }

    /// <summary>
    /// Returns HasComponent relationship type.
    /// </summary>
    public static RelationshipType GetHasComponentRelationshipType()
    {
        return new RelationshipType
        {
            ElementId = HasComponentRelationship,
            DisplayName = "Has Component",
            NamespaceUri = SelravoNamespace,
            RelationshipId = HasComponentRelationship,
            ReverseOf = ComponentOfRelationship
        };
    }

    /// <summary>
    /// Returns ComponentOf relationship type.
    /// </summary>
    public static RelationshipType GetComponentOfRelationshipType()
    {
        return new RelationshipType
        {
            ElementId = ComponentOfRelationship,
            DisplayName = "Component Of",
            NamespaceUri = SelravoNamespace,
            RelationshipId = ComponentOfRelationship,
            ReverseOf = HasComponentRelationship
        };
    }

    /// <summary>
    /// Returns all relationship types.
    /// </summary>
    public static List<RelationshipType> GetAllRelationshipTypes()
    {
        return new List<RelationshipType>
        {
            GetHasParentRelationshipType(),
            GetHasChildrenRelationshipType(),
            GetHasComponentRelationshipType(),
            GetComponentOfRelationshipType()
        };
    }

    /// <summary>
    /// The object hierarchy under one dataset as an explicit tree: the dataset container at
    /// the root, the folders derived from the '/' segments of tag names, and the tags as leaves,
    /// parents and children filled. Parents are emitted before their children. Each ObjectInstance
    /// streams to the caller as it is built.
    /// </summary>
    public static IEnumerable<ObjectInstance> GenerateObjectsForDataset(
        string datasetName,
        IEnumerable<string> tagNames,
        bool includeMetadata = false)
    {
        // As an iterator, this body runs only at the first MoveNext, and each new enumeration
        // repeats all of the work.
        var tags = tagNames.ToList();
        var datasetId = CreateDatasetElementId(datasetName);

        // Derive every virtual folder the tag names imply, parent-first, and index the tree's
        // child lists as they are recorded.
        var folders = new List<string>(); // parent-first order
        // Folders shared by several tags are recorded once. folders keeps first-seen order.
        var seenFolders = new HashSet<string>();
        var tagNodes = new List<(string tagname, string elementId, string parentId)>();
        // Keyed by element ID. Child lists follow tag input order, and every list is complete
        // before anything is yielded.
        var childrenOf = new Dictionary<string, List<string>>();
        void AddChild(string parentId, string childId)
        {
            if (!childrenOf.TryGetValue(parentId, out var list))
                childrenOf[parentId] = list = new List<string>();
            list.Add(childId);
        }
        // A node with no recorded children gets a fresh empty list, so its metadata carries no
        // HasChildren key.
        List<string> ChildrenOf(string id) => childrenOf.TryGetValue(id, out var list) ? list : new List<string>();
        ObjectInstanceMetadata Metadata(string typeId, string parentId, List<string> children)
        {
            // Child lists are built even when metadata is off; they are then simply not emitted.
            if (!includeMetadata) return null;
            var relationships = new Dictionary<string, object>();
            if (parentId != null)
                relationships[HasParentRelationship] = parentId;
            // Tags pass null here, and an empty list is treated the same way.
            if (children != null && children.Count > 0)
                relationships[HasChildrenRelationship] = children;
            return new ObjectInstanceMetadata
            {
                TypeNamespaceUri = SelravoNamespace,
                SourceTypeId = typeId,
                Relationships = relationships.Count > 0 ? relationships : null
            };
        }

        foreach (var tagname in tags)
        {
            var folderPaths = GetFolderPaths(tagname);
            foreach (var path in folderPaths)
            {
                // GetFolderPaths is root-most first, so a folder's parent is always recorded
                // before it. Tags "a/b/x" and "a/c" give [a, a/b, a/c].
                if (seenFolders.Add(path))
                {
                    folders.Add(path);
                    // A top-level folder's parent is the dataset. The ?? only applies to the empty
                    // path of a tag name starting with '/'.
                    AddChild(GetParentElementIdOrNull(datasetName, path) ?? datasetId, CreateFolderElementId(datasetName, path));
                }
            }

            // A tag hangs under its deepest folder, so "alarm/high/setpoint" sits under folder
            // alarm/high.
            var parentId = folderPaths.Count == 0 ? datasetId : CreateFolderElementId(datasetName, folderPaths[folderPaths.Count - 1]);
            // A tagname repeated in the input yields two tag objects with the same element ID and
            // two entries in its parent's child list.
            var elementId = CreateElementId(datasetName, tagname);
            AddChild(parentId, elementId);
            tagNodes.Add((tagname, elementId, parentId));
        }

        yield return new ObjectInstance
        {
            ElementId = datasetId,
            DisplayName = datasetName,
            TypeElementId = DatasetTypeId,
            ParentId = null,
            IsComposition = false,
            IsExtended = false,
            Metadata = Metadata(DatasetTypeId, null, ChildrenOf(datasetId))
        };
        // OrderBy is stable, so folders sort by depth and keep first-seen order within a depth.
        // For example, [a, a/b, c] becomes [a, c, a/b].
        foreach (var path in folders.OrderBy(p => p.Count(c => c == '/')))
        {
            var elementId = CreateFolderElementId(datasetName, path);
            var parentId = GetParentElementIdOrNull(datasetName, path) ?? datasetId;
            yield return new ObjectInstance
            {
                ElementId = elementId,
                DisplayName = GetDisplayName(path),
                TypeElementId = FolderTypeId,
                ParentId = parentId,
                IsComposition = false,
                IsExtended = false,
                Metadata = Metadata(FolderTypeId, parentId, ChildrenOf(elementId))
            };
        }
        // Tags come after all folders, in input order.
        foreach (var node in tagNodes)
        {
            yield return new ObjectInstance
            {
                ElementId = node.elementId,
                DisplayName = GetDisplayName(node.tagname),
                TypeElementId = TagTypeId,
                ParentId = node.parentId,
                IsComposition = false,
                IsExtended = false,
                Metadata = Metadata(TagTypeId, node.parentId, null)
            };
        }
    }


    /// <summary>
    /// Returns direct children of a given element from the objects list.
    /// </summary>
    public static List<ObjectInstance> GetDirectChildren(string elementId, IEnumerable<ObjectInstance> allObjects)
    {
        // ParentId compares with string equality. A null elementId returns the dataset root, whose
        // ParentId is null.
        return allObjects.Where(o => o.ParentId == elementId).ToList();
    }

    /// <summary>
    /// Returns parent of a given element from the objects list.
    /// </summary>
    public static ObjectInstance GetParent(string elementId, IEnumerable<ObjectInstance> allObjects)
    {
        // allObjects may be enumerated twice. An iterator from GenerateObjectsForDataset rebuilds
        // the whole tree on each pass.
        var element = allObjects.FirstOrDefault(o => o.ElementId == elementId);
        // Both an unknown element and the root yield null.
        if (element?.ParentId == null)
            return null; // Root has no parent

        return allObjects.FirstOrDefault(o => o.ElementId == element.ParentId);
    }
}
