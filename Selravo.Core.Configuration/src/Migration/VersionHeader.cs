using System.Text.Json.Nodes;

namespace Selravo.Core.Configuration.Migration;

/// <summary>
/// Reads and writes the version header of a document: the document's own
/// version and the per-plugin-type schema versions.
/// </summary>
public static class VersionHeader
{
    public const string VersionKey = "version";
    public const string SchemasKey = "schemas";

    /// <summary>The version the document states.</summary>
    public static SemVer ReadDocumentVersion(JsonObject root)
        => SemVer.FromJson(JsonCase.Get(root, VersionKey));

    /// <summary>Stamps the document with <paramref name="version"/>, keeping the key's existing spelling.</summary>
    public static void WriteDocumentVersion(JsonObject root, SemVer version)
        => root[JsonCase.KeyOf(root, VersionKey) ?? VersionKey] = version.ToJson();

    /// <summary>The schema version stored for <paramref name="type"/>, or <see cref="SemVer.Zero"/> when there is none.</summary>
    public static SemVer ReadSchemaVersion(JsonObject root, string type)
        => JsonCase.Get(root, SchemasKey) is JsonObject schemas && JsonCase.Get(schemas, type) is { } entry
            ? SemVer.FromJson(entry)
            : SemVer.Zero;

    /// <summary>Stores the schema version for <paramref name="type"/>, creating the header when it is missing.</summary>
    public static void WriteSchemaVersion(JsonObject root, string type, SemVer version)
    {
        // A missing schemas header, or a schemas value that is not an object, is replaced by a
        // fresh empty object.
        if (JsonCase.Get(root, SchemasKey) is not JsonObject schemas)
        {
            schemas = new JsonObject();
            root[JsonCase.KeyOf(root, SchemasKey) ?? SchemasKey] = schemas;
        }
        // The type's existing key spelling is reused, as for the version key, so the write does
        // not add a second entry for the type.
        schemas[JsonCase.KeyOf(schemas, type) ?? type] = version.ToJson();
    }
}
