using System.Text.Json;
using System.Text.Json.Nodes;
using Selravo.Core.Configuration.Migration;
using Selravo.Explorer.Source.Abstractions.Interfaces;
using Selravo.Core.Configuration.Abstractions;

namespace Selravo.Explorer.Migration;

/// <summary>
/// Upgrades every persisted trend binding whose source library is loaded. For
/// each bound source type it reads the schema version stored in the document
/// for that type, applies the library's trend steps newer than it — in
/// ascending version order — to every binding of that type, and stamps the
/// library's <see cref="ISourceLibraryMigrations.CurrentTrendVersion"/> when
/// the stored version was older. A binding whose source library is unloaded is
/// left untouched. With no resolved binding (which includes zero-plugin
/// installs), nothing is written.
/// </summary>
internal sealed class TrendsSchemaPass : IMigrationPass
{
    private readonly IReadOnlyDictionary<string, ISourceLibraryMigrations> _byType;

    public TrendsSchemaPass(IReadOnlyList<ISourceLibraryMigrations> libraries) =>
        _byType = libraries.ToDictionary(l => l.CurrentType, StringComparer.Ordinal);

    /// <inheritdoc/>
    public JsonObject Apply(JsonObject root, IMigrationContext ctx)
    {
        // A non-object 'trends' key cannot host bindings.
        if (root["trends"] is not JsonObject)
            return root;

        // Collect all bindings grouped by resolved source-library type.
        var bindings = new Dictionary<string, List<(JsonObject Parent, string Key)>>(StringComparer.Ordinal);
        // Starting from the root, not from the "trends" key, means bindings anywhere in the
        // document are collected.
        CollectBindings(root, ctx, bindings);

        foreach (var (typeName, sites) in bindings)
        {
            // Bindings whose type has no loaded library are skipped, keeping both their content
            // and the stored version.
            if (!_byType.TryGetValue(typeName, out var lib)) continue;

            // There is one stored version per source type, shared by every binding of that type.
            var stored = VersionHeader.ReadSchemaVersion(root, typeName);
            var target = lib.CurrentTrendVersion;

            // Only the steps newer than the stored version apply, oldest first.
            var steps = lib.TrendSteps
                .Where(s => s.Version > stored)
                .OrderBy(s => s.Version)
                .ToList();

            foreach (var (parent, key) in sites)
            {
                if (parent[key] is not JsonObject binding)
                    continue;

                var migrated = binding;
                // Each step may return a new object; the result of one step is the input to the
                // next.
                foreach (var step in steps)
                    migrated = step.Up(migrated);

                // Writes back only when a step replaced the node; changes made in place already
                // live in the tree.
                if (!ReferenceEquals(migrated, binding))
                    parent[key] = migrated;
            }

            // The version is only ever raised. If a step's version is above CurrentTrendVersion,
            // the stamp ends up lower than the steps already applied, and those steps run again on
            // the next pass.
            if (stored < target)
                VersionHeader.WriteSchemaVersion(root, typeName, target);
        }

        return root;
    }

    /// <summary>
    /// Walks the whole trend document collecting every object that carries an
    /// id and a 'binding' object, grouped by the source type its id resolves to.
    /// </summary>
    private static void CollectBindings(JsonNode? node, IMigrationContext ctx,
        Dictionary<string, List<(JsonObject Parent, string Key)>> result)
    {
        switch (node)
        {
            case JsonObject obj:
                if (TryGetBindingType(obj, ctx, out var bindingType))
                {
                    (result.TryGetValue(bindingType, out var list) ? list : result[bindingType] = []).Add((obj, "binding"));
                    // A binding owner is not searched for nested bindings.
                    return;
                }
                // Recursion covers every value, so owners nested at any depth inside arrays or
                // objects are found.
                foreach (var kv in obj)
                    CollectBindings(kv.Value, ctx, result);
                break;
            case JsonArray arr:
                foreach (var item in arr)
                    CollectBindings(item, ctx, result);
                break;
        }
    }

    // A trend binding is one object carrying a resolvable id and an
    // object-valued 'binding' container.
    private static bool TryGetBindingType(JsonObject obj, IMigrationContext ctx, out string? type)
    {
        type = null;
        // Only string ids count; a numeric or missing id means the object is not treated as a
        // binding.
        if (obj["id"] is not JsonValue idValue || !idValue.TryGetValue<string>(out var id))
            return false;
        if (obj["binding"] is not JsonObject)
            return false;
        // An id that cannot be resolved excludes the object, and the walk then goes on into its
        // children.
        type = ctx.ResolveType(id);
        return type is not null;
    }
}
