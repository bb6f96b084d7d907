using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Infrastructure.Compilation;

/// <summary>
/// Generates C# source code from a World for AOT compilation.
/// Emits IWorldFactory implementation with .Create() containing all data as constants.
/// </summary>
public static class WorldEmitter
{
    /// <summary>
    /// Returns the full text of one generated class. The generated Create rebuilds the registry,
    /// every archetype's cells, the entities in their id order and the topology, in that order, so
    /// that component ids, entity ids and rows come out as they were in the source world.
    /// </summary>
    public static string Emit(World world, string className = "CompiledWorldFactory", string namespaceName = "Selravo.Atlas.Generated")
    {
        // 64K chars is only the starting capacity; the builder grows for large worlds.
        var sb = new StringBuilder(65536);
        var registry = world.Components;

        sb.AppendLine("using System;");
        sb.AppendLine("using Selravo.Atlas.Shared.Model;");
        sb.AppendLine();
        sb.AppendLine($"namespace {namespaceName};");
        sb.AppendLine();
        sb.AppendLine($"public class {className} : IWorldFactory");
        sb.AppendLine("{");

        // Create method - the single public entry point
        EmitCreateMethod(sb, world, registry);

        // Emit each archetype as a static private method (helpers)
        foreach (var (archName, archetype) in world.Archetypes)
        {
            // Every archetype gets a helper here, and EmitCreateMethod emits a call to each, so
            // both loops must derive the method name with SanitizeIdentifier in the same way.
            EmitArchetypeMethod(sb, world, archetype, archName, registry);
        }

        // Emit topology if edges exist
        if (world.EdgeCount > 0 || world.RelTypeNames.Count > 0)
        {
            // The condition must stay identical to the one in EmitCreateMethod; otherwise Create
            // calls a BuildTopology that was never emitted, or one is emitted that is never
            // called.
            EmitTopologyMethod(sb, world);
        }

        sb.AppendLine("}");
        return sb.ToString();
    }

    private static void EmitCreateMethod(StringBuilder sb, World world, ComponentRegistry registry)
    {
        sb.AppendLine("    public World Create()");
        sb.AppendLine("    {");
        sb.AppendLine("        var registry = new ComponentRegistry();");
        sb.AppendLine();

        // Define all components
        for (int i = 0; i < registry.Count; i++)
        {
            // Components are defined in registry index order, so the rebuilt registry assigns the
            // same ids that the emitted Set calls below use as literal component ids.
            var name = registry.GetName(i);
            var type = registry.GetType(i);
            sb.AppendLine($"        registry.{GenericDefineCall(type)}(\"{EscapeString(name)}\");");
        }
        sb.AppendLine();

        // Create world with generous initial capacity
        var capacity = Math.Max(world.EntityCount + 100, 1024);
        // Example: 50 entities gives Max(150, 1024) = 1024; 5000 entities gives 5100.
        sb.AppendLine($"        var world = new World(registry, {capacity});");
        sb.AppendLine();

        // Populate each archetype via helper methods
        foreach (var (archName, archetype) in world.Archetypes)
        {
            // Two archetype names that differ only in non-identifier characters, such as "a:b" and
            // "a-b", both map to "a_b" and yield duplicate method names.
            var methodName = $"PopulateArchetype_{SanitizeIdentifier(archName)}";
            sb.AppendLine($"        {methodName}(world, registry);");
        }

        // Entities are created in the source world's id order, whatever archetype each is in, so
        // each gets back its id and, within its archetype, its row. The cells set above already
        // sit in those rows, which the columns' headroom holds.
        sb.AppendLine();
        for (int id = 0; id < world.EntityCount; id++)
        {
            var archName = world.GetEntityArchetype(id).Name;
            sb.AppendLine($"        world.CreateEntity(world.GetArchetype(\"{EscapeString(archName)}\"));");
        }

        // Build topology if edges exist
        if (world.EdgeCount > 0 || world.RelTypeNames.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("        BuildTopology(world);");
        }

        sb.AppendLine();
        sb.AppendLine("        return world;");
        sb.AppendLine("    }");
    }

    private static void EmitArchetypeMethod(StringBuilder sb, World world,
        Archetype archetype, string archetypeName, ComponentRegistry registry)
    {
        // Must match the name used for the call in EmitCreateMethod.
        var methodSafeName = SanitizeIdentifier(archetypeName);

        sb.AppendLine();
        sb.AppendLine($"    private static void PopulateArchetype_{methodSafeName}(World world, ComponentRegistry registry)");
        sb.AppendLine("    {");

        // Define archetype - use archetype.Count plus a generous headroom for dynamic additions
        var initialCap = Math.Max(archetype.Count + 16, 64);
        // Example capacity: 10 rows gives Max(26, 64) = 64; 100 rows gives 116.
        sb.AppendLine($"        var archetype = world.DefineArchetype(\"{EscapeString(archetypeName)}\", {initialCap}, new (string, Type)[]");
        sb.AppendLine("        {");
        foreach (var compId in archetype.ComponentIds)
        {
            var compName = registry.GetName(compId);
            var compType = registry.GetType(compId);
            sb.AppendLine($"            (\"{EscapeString(compName)}\", {TypeToSourceString(compType)}),");
        }
        sb.AppendLine("        });");

        // An empty archetype still gets defined, so it exists in the rebuilt world, but no row
        // code is emitted.
        if (archetype.Count == 0)
        {
            sb.AppendLine("    }");
            return;
        }

        sb.AppendLine();

        // Extract column values per component
        var columnData = new Dictionary<int, (Type CompType, object[] Values)>();
        foreach (var compId in archetype.ComponentIds)
        {
            var compType = registry.GetType(compId);
            // Columns are read once per component up front, so the row loop indexes values by row
            // number instead of reflecting per cell.
            var values = ReadColumnValues(archetype, compId, compType);
            columnData[compId] = (compType, values);
        }

        for (int r = 0; r < archetype.Count; r++)
        {
            // Cells are set by their source row; Create adds the entities, in id order, afterwards.
            // Set all component values
            foreach (var compId in archetype.ComponentIds)
            {
                var (compType, values) = columnData[compId];
                var val = values[r];
                // A null cell emits no Set call, so that cell keeps whatever value the new column
                // starts with.
                if (val is null) continue; // Skip null values

                var literal = FormatLiteral(val, compType);
                // compId is written as a literal; it stays valid only because the registry is
                // redefined in the same order.
                sb.AppendLine($"        archetype.{GenericSetCall(compType)}({r}, {compId}, {literal});");
            }
            sb.AppendLine();
        }

        sb.AppendLine("    }");
    }

    private static void EmitTopologyMethod(StringBuilder sb, World world)
    {
        sb.AppendLine();
        sb.AppendLine("    private static void BuildTopology(World world)");
        sb.AppendLine("    {");

        // Register all relation type names
        foreach (var relName in world.RelTypeNames)
        {
            // Relation types are registered in their original order so that their ids match the
            // type ids in the edge arrays.
            sb.AppendLine($"        world.GetOrRegisterRelType(\"{EscapeString(relName)}\");");
        }

        // Emit edge arrays
        if (world.EdgeCount > 0)
        {
            // Edge arrays hold raw entity ids, which match because Create recreates the entities in
            // the order the source world assigned them.
            var (sources, targets, types) = ExtractEdgesFromUnifiedCSR(world);

            sb.AppendLine($"        var sources = new int[] {{ {string.Join(", ", sources)} }};");
            sb.AppendLine($"        var targets = new int[] {{ {string.Join(", ", targets)} }};");
            sb.AppendLine($"        var typeIds = new int[] {{ {string.Join(", ", types)} }};");
            sb.AppendLine("        world.BuildTopology(sources, targets, typeIds);");
        }

        sb.AppendLine("    }");
    }

    private static (List<int> Sources, List<int> Targets, List<int> Types)
        ExtractEdgesFromUnifiedCSR(World world)
    {
        var srcList = new List<int>();
        var tgtList = new List<int>();
        var typList = new List<int>();

        // CSR layout: the edges of entity src occupy
        // EdgeTargets[NodeOffsets[src]..NodeOffsets[src+1]). For example, offsets [0,2,2,3] give
        // entity 0 two edges, entity 1 none and entity 2 one.
        for (int src = 0; src < world.EntityCount; src++)
        {
            int start = world.NodeOffsets[src];
            int end = world.NodeOffsets[src + 1];
            for (int j = start; j < end; j++)
            {
                srcList.Add(src);
                tgtList.Add(world.EdgeTargets[j]);
                typList.Add(world.EdgeTypeIds[j]);
            }
        }

        return (srcList, tgtList, typList);
    }

    // ---- Column data extraction via reflection ----

    private static object[] ReadColumnValues(Archetype archetype, int compId, Type compType)
    {
        // Use reflection to get the typed column then box values
        var getColumnMethod = typeof(Archetype).GetMethod("GetColumn")!
            .MakeGenericMethod(compType);
        // GetColumn is generic, so a runtime Type needs MakeGenericMethod and Invoke; the result
        // is then used through the non-generic IColumn.
        var column = getColumnMethod.Invoke(archetype, new object[] { compId })!;
        var iColumn = (IColumn)column;

        int count = iColumn.Count;
        var result = new object[count];
        for (int r = 0; r < count; r++)
        {
            result[r] = iColumn.GetBoxed(r);
        }
        return result;
    }

    // ---- Literal formatting ----

    private static string FormatLiteral(object value, Type type)
    {
        // Only string, int, double, float, long and bool get typed literals; any other type is
        // rebuilt from its invariant text by its type converter.
        if (type == typeof(string))
            return "\"" + EscapeString((string)value ?? "") + "\"";
        if (type == typeof(int))
            return ((int)(value ?? 0)).ToString();
        if (type == typeof(double))
        {
            var d = (double)(value ?? 0.0);
            if (double.IsNaN(d)) return "double.NaN";
            if (double.IsPositiveInfinity(d)) return "double.PositiveInfinity";
            if (double.IsNegativeInfinity(d)) return "double.NegativeInfinity";
            // "R" with the invariant culture writes a '.' decimal separator and a round-trippable
            // value whatever the build machine's locale. NaN and the infinities have no literal
            // form and are handled above.
            return d.ToString("R", CultureInfo.InvariantCulture) + "d";
        }
        if (type == typeof(float))
        {
            var f = (float)(value ?? 0f);
            if (float.IsNaN(f)) return "float.NaN";
            if (float.IsPositiveInfinity(f)) return "float.PositiveInfinity";
            if (float.IsNegativeInfinity(f)) return "float.NegativeInfinity";
            return f.ToString("R", CultureInfo.InvariantCulture) + "f";
        }
        if (type == typeof(long))
            return ((long)(value ?? 0L)).ToString() + "L";
        if (type == typeof(bool))
            return (bool)(value ?? false) ? "true" : "false";

        // Fallback: the converter of the value's own type (an enum, a struct, or whatever an object
        // column holds) turns its invariant text back into the value, cast to the column type.
        var text = System.ComponentModel.TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
        return "(" + type.FullName + ")System.ComponentModel.TypeDescriptor.GetConverter(" + TypeToSourceString(value.GetType())
            + ").ConvertFromInvariantString(\"" + EscapeString(text ?? "") + "\")";
    }

    // ---- Helpers ----

    private static string EscapeString(string s)
    {
        // Backslash is escaped first; doing it later would double the backslashes added by the
        // other replacements.
        return s.Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\n", "\\n")
                .Replace("\r", "\\r")
                .Replace("\t", "\\t");
    }

    private static string TypeToSourceString(Type type)
    {
        if (type == typeof(string)) return "typeof(string)";
        if (type == typeof(int))    return "typeof(int)";
        if (type == typeof(double)) return "typeof(double)";
        if (type == typeof(float))  return "typeof(float)";
        if (type == typeof(long))   return "typeof(long)";
        if (type == typeof(bool))   return "typeof(bool)";
        return "typeof(" + type.FullName + ")";
    }

    private static string GenericDefineCall(Type type) =>
        type == typeof(string) ? "Define<string>" :
        type == typeof(int)    ? "Define<int>" :
        type == typeof(double) ? "Define<double>" :
        type == typeof(float)  ? "Define<float>" :
        type == typeof(long)   ? "Define<long>" :
        type == typeof(bool)   ? "Define<bool>" :
        "Define<" + type.FullName + ">";

    private static string GenericSetCall(Type type) =>
        type == typeof(string) ? "Set<string>" :
        type == typeof(int)    ? "Set<int>" :
        type == typeof(double) ? "Set<double>" :
        type == typeof(float)  ? "Set<float>" :
        type == typeof(long)   ? "Set<long>" :
        type == typeof(bool)   ? "Set<bool>" :
        "Set<" + type.FullName + ">";

    private static string SanitizeIdentifier(string name)
    {
        var chars = new char[name.Length];
        for (int i = 0; i < name.Length; i++)
        {
            var c = name[i];
            // Replaces each character one for one, so the length is kept; a name starting with a
            // digit remains one.
            chars[i] = char.IsLetterOrDigit(c) || c == '_' ? c : '_';
        }
        return new string(chars);
    }
}
