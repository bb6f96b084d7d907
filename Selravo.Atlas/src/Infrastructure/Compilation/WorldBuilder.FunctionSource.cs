using System.Runtime.Loader;
using System.Text;
using System.Text.RegularExpressions;
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.QueryEngine;

namespace Selravo.Atlas.Infrastructure.Compilation;

/// <summary>
/// Compiles a <see cref="World"/> from an ontology store.
/// </summary>
public static partial class WorldBuilder
{
    private static System.Reflection.Assembly LoadAndRegister(
        MemoryStream assemblyStream,
        IReadOnlyList<FunctionDefinition> functions,
        FunctionRegistry functionRegistry)
    {
        // Each build gets its own collectible load context with a unique name, so a rebuilt plugin
        // can be loaded beside or after an earlier one without type-name clashes.
        var loadContext = new AssemblyLoadContext("AtlasFunctions_" + Guid.NewGuid().ToString("N"), isCollectible: true);
        // The registry is handed the context before any delegates are registered, so the delegates
        // and the context they point into belong together.
        functionRegistry.SetLoadContext(loadContext);

        var loadedAssembly = loadContext.LoadFromStream(assemblyStream);

        foreach (var function in functions)
        {
            // This name must match the class emitted by BuildAdapterClass: the CompiledFunctions
            // namespace plus "F_" and the sanitised URI.
            var adapterTypeName = "CompiledFunctions.F_" + Sanitise(function.Uri);
            var adapterType = loadedAssembly.GetType(adapterTypeName);
            // A function whose adapter type or Execute method is missing is skipped and left
            // unregistered rather than failing the load.
            if (adapterType is null) continue;

            var execMethod = adapterType.GetMethod("Execute", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            if (execMethod is null) continue;

            // CreateDelegate throws if Execute's signature does not match Dictionary<string,
            // object?> to object?, which is the shape BuildAdapterClass always emits.
            var del = (Func<Dictionary<string, object?>, object?>)
                Delegate.CreateDelegate(typeof(Func<Dictionary<string, object?>, object?>), execMethod);
            functionRegistry.Register(function.Uri, del);
        }

        return loadedAssembly;
    }

    // Emits user implementation code and index-to-semantic-name adapters into
    // a generated source namespace derived from the function URI hierarchy.
    private static string BuildFunctionsSource(
        IReadOnlyList<FunctionDefinition> functions,
        IReadOnlyDictionary<string, FunctionTarget> targets,
        IReadOnlyDictionary<string, string> compoundTypeNames,
        FieldProvenanceIndex fieldProvenance)
    {
        var sb = new StringBuilder();
        sb.AppendLine("using System;");
        sb.AppendLine("using System.Collections.Generic;");
        // The using is emitted only when compound types exist, because the CompiledCompounds
        // namespace is generated only in that case.
        if (compoundTypeNames.Count > 0)
            sb.AppendLine("using CompiledCompounds;");

        // Functions that resolve to the same namespace and class are emitted together into one
        // partial class, so methods with the same name there must differ in parameter types;
        // FunctionSignatureKey detects collisions.
        foreach (var group in functions.GroupBy(function => targets[function.Uri]))
        {
            sb.Append("namespace ").AppendLine(group.Key.Namespace);
            sb.AppendLine("{");
            sb.Append("    public static partial class ").AppendLine(group.Key.ClassName);
            sb.AppendLine("    {");
            foreach (var func in group)
            {
                sb.Append(BuildFunctionMethod(func, targets[func.Uri].Method, compoundTypeNames, fieldProvenance));
                sb.AppendLine();
            }
            sb.AppendLine("    }");
            sb.AppendLine("}");
        }

        // All adapters share the single CompiledFunctions namespace whatever the target namespace
        // is, so LoadAndRegister can find them by one fixed prefix.
        sb.AppendLine("namespace CompiledFunctions");
        sb.AppendLine("{");
        foreach (var func in functions)
        {
            sb.Append(BuildAdapterClass(func, targets[func.Uri], compoundTypeNames, fieldProvenance));
            sb.AppendLine();
        }
        sb.AppendLine("}");

        return sb.ToString();
    }

    // Emits the user-owned method with its body placed under a #line directive
    // so diagnostics point back at the function URI. A trailing anchor parameter
    // is added when the parameter type list carries the static axis.
    private static string BuildFunctionMethod(
        FunctionDefinition func,
        string methodName,
        IReadOnlyDictionary<string, string> compoundTypeNames,
        FieldProvenanceIndex fieldProvenance)
    {
        var paramTypeList = BuildParamTypeList(func, compoundTypeNames, fieldProvenance);
        var parameters = new List<string>(paramTypeList.Count);
        for (var index = 0; index < func.Parameters.Count; index++)
            parameters.Add(paramTypeList[index] + " " + func.Parameters[index].Name);

        // The parameter type list is longer than the declared parameters only when a static anchor
        // type was appended, so the extra last entry becomes the anchor parameter.
        if (paramTypeList.Count > func.Parameters.Count)
            parameters.Add(paramTypeList[^1] + " anchor");

        var sb = new StringBuilder();
        sb.Append("        public static object? ")
            .Append(methodName)
            .Append('(')
            .Append(string.Join(", ", parameters))
            .AppendLine(")");
        sb.AppendLine("        {");
        // The #line directive remaps the body so compiler diagnostics report the function URI as
        // the file, starting at line 1; AdjustDiagnostic relies on the body being placed right
        // after it with this indentation.
        sb.Append("#line 1 \"").Append(func.Uri).AppendLine("\"");
        // The body is inserted verbatim, so it must be valid statements that return a value of
        // type object?.
        sb.Append("            ").AppendLine(func.Implementation.Body);
        // Restores normal line numbering so errors in the generated adapter code are not
        // attributed to the user body.
        sb.AppendLine("#line default");
        sb.AppendLine("        }");

        return sb.ToString();
    }

    /// <summary>
    /// Build the cs-side parameter type list for a function: primitives for
    /// scalars, CompoundName for compounds, IReadOnlyList&lt;CompoundName&gt;
    /// for any provenance-tracked compound. The static bucket axis, if any,
    /// is always scalar — appended as the trailing parameter when the
    /// function's mode is Static.
    /// </summary>
    private static List<string> BuildParamTypeList(
        FunctionDefinition func,
        IReadOnlyDictionary<string, string> compoundTypeNames,
        FieldProvenanceIndex fieldProvenance)
    {
        var paramTypeList = func.Parameters
            .Select(p => BuildParamCsType(func.Uri, p, compoundTypeNames, fieldProvenance))
            .ToList();

        // The anchor type falls back to long when the anchor field type is not a known XSD
        // primitive.
        if (fieldProvenance.GetFunctionMode(func.Uri) == FunctionMode.MultiRow)
            paramTypeList.Add(PrimitiveCsType(fieldProvenance.GetAnchorTypeUri(func.Uri)) ?? "long");

        return paramTypeList;
    }

    /// <summary>
    /// Canonical key identifying a function-adapter signature: namespace-qualified
    /// target method plus its CLR parameter list. Two functions whose URIs differ
    /// can collapse onto the same key after the adapter parameter list normalises
    /// their compound types and field provenance, which is what produces a
    /// C# ambiguous-call compile error.
    /// </summary>
    private static string FunctionSignatureKey(
        FunctionDefinition func,
        FunctionTarget target,
        IReadOnlyDictionary<string, string> compoundTypeNames,
        FieldProvenanceIndex fieldProvenance)
    {
        var paramTypeList = BuildParamTypeList(func, compoundTypeNames, fieldProvenance);
        return $"{target.Namespace}.{target.ClassName}.{target.Method}({string.Join(", ", paramTypeList)})";
    }

    // The execution adapter converts runtime evaluator values into the
    // parameter shape required by the user-owned partial implementation.
    // Each argument is coerced via the compound converter when the parameter
    // type corresponds to a registered compound descriptor — a single
    // CompoundName when the function appears on a non-traversing field, an
    // IReadOnlyList<CompoundName> when at least one field carries provenance.
    private static string BuildAdapterClass(
        FunctionDefinition func,
        FunctionTarget target,
        IReadOnlyDictionary<string, string> compoundTypeNames,
        FieldProvenanceIndex fieldProvenance)
    {
        // Arguments are produced in declared parameter order, and that order must match the user
        // method's signature built from the same list.
        var callArgs = func.Parameters.Select(
            p => BuildCoercionRhs(func.Uri, p, compoundTypeNames, fieldProvenance)).ToList();

        // The anchor argument is added last, matching its position as the trailing parameter in
        // BuildParamTypeList.
        if (fieldProvenance.GetFunctionMode(func.Uri) == FunctionMode.MultiRow)
        {
            // The anchor value is read under the function URI plus "/param/anchor", a key distinct
            // from the predicate URIs used for ordinary parameters.
            var anchorArgKey = func.Uri + "/param/anchor";
            callArgs.Add(BuildAnchorCoercion(anchorArgKey, fieldProvenance.GetAnchorTypeUri(func.Uri)));
        }

        var sb = new StringBuilder();
        sb.Append("    public static class F_").AppendLine(Sanitise(func.Uri));
        sb.AppendLine("    {");
        sb.AppendLine("        public static object? Execute(Dictionary<string, object?> args)");
        sb.AppendLine("        {");
        sb.Append("            return ")
            .Append(target.QualifiedMethod)
            .Append('(')
            .Append(string.Join(", ", callArgs))
            .AppendLine(");");
        sb.AppendLine("        }");
        sb.AppendLine("    }");

        return sb.ToString();
    }

    // Plugin function URIs point at a type shaped as
    // Namespace.ClassName.MethodName. Missing or shallow segments fall back
    // to named partial defaults so small standalone URIs remain valid and
    // every generated file is guaranteed to have a top-level type.
    private static FunctionTarget ResolveFunctionTarget(string uri)
    {
        // The "urn:" prefix is matched case-insensitively and dropped; e.g.
        // "urn:acme:sales:Revenue" yields namespace CompiledFunctions.Acme, class Sales and method
        // Revenue.
        var payload = uri.StartsWith("urn:", StringComparison.OrdinalIgnoreCase)
            ? uri[4..]
            : uri;
        var segments = payload.Split(':', StringSplitOptions.RemoveEmptyEntries);
        // A URI made only of colons, or empty, still resolves to a usable target.
        if (segments.Length == 0)
            return new FunctionTarget("CompiledFunctions", "Functions", "Function");

        var method = CompoundCodeGen.SanitiseIdentifier(segments[^1]);
        if (segments.Length == 1)
            return new FunctionTarget("CompiledFunctions", "Functions", method);

        var className = TitleCaseIdentifier(segments[^2]);
        // Every segment before the last two becomes one namespace level, each title-cased.
        var namespaceSegments = segments[..^2].Select(TitleCaseIdentifier);
        var ns = namespaceSegments.Any()
            ? "CompiledFunctions." + string.Join(".", namespaceSegments)
            : "CompiledFunctions";
        return new FunctionTarget(ns, className, method);
    }

    // Title-case an identifier segment: split on non-identifier characters,
    // uppercase the first letter of each word, strip separators. Tolerant
    // input keeps humanized segments like "Product Launch" working.
    private static string TitleCaseIdentifier(string segment)
    {
        // Splitting on runs of non-alphanumerics gives "Product Launch" the words "Product" and
        // "Launch", which join to "ProductLaunch".
        var words = Regex.Split(segment, @"[^a-zA-Z0-9]+").Where(w => w.Length > 0);

        var sb = new StringBuilder();
        foreach (var word in words)
            sb.Append(char.ToUpperInvariant(word[0])).Append(word.AsSpan(1));

        // A segment with no letters or digits becomes "_" so an identifier is still produced.
        if (sb.Length == 0) return "_";
        // A leading digit is prefixed with '_' because C# identifiers cannot start with a digit;
        // e.g. "2024 plan" becomes "_2024Plan".
        if (char.IsDigit(sb[0])) sb.Insert(0, '_');
        return sb.ToString();
    }

    // Cs-side type of an ontology-author parameter, given function provenance.
    // Compound parameter classified as PerSample is an index into a per-sample
    // value stream, so the parameter is IReadOnlyList<CompoundName>.
    private static string BuildParamCsType(
        string functionUri,
        ParameterDefinition param,
        IReadOnlyDictionary<string, string> compoundTypeNames,
        FieldProvenanceIndex fieldProvenance)
    {
        if (!string.IsNullOrEmpty(param.Type) && compoundTypeNames.TryGetValue(param.Type, out var compoundCsName))
        {
            var mode = fieldProvenance.ClassifyParameter(functionUri, param.PredicateUri);
            var hasProvenance = fieldProvenance.HasAnyProvenance(functionUri);
            // The list form is used only when the function has some provenance and this parameter
            // is per-sample; otherwise a compound parameter is a single value.
            return hasProvenance && mode is ParameterMode.PointAligned
                ? $"System.Collections.Generic.IReadOnlyList<{compoundCsName}>"
                : compoundCsName;
        }
        var primitive = PrimitiveCsType(param.Type);
        if (primitive is not null) return primitive;
        // NormalizationAnchor is checked after the primitives and maps to long, as in
        // BuildCoercionRhs.
        if (param.Type == "urn:atlas:vocab:NormalizationAnchor") return "long";
        return "object?";
    }

    // Right-hand side that reads one argument out of the adapter's args
    // dictionary and coerces it to the parameter type of the user method.
    private static string BuildCoercionRhs(
        string functionUri,
        ParameterDefinition param,
        IReadOnlyDictionary<string, string> compoundTypeNames,
        FieldProvenanceIndex fieldProvenance)
    {
        var argKey = param.PredicateUri;
        if (!string.IsNullOrEmpty(param.Type) && compoundTypeNames.TryGetValue(param.Type, out var compoundCsName))
        {
            var mode = fieldProvenance.ClassifyParameter(functionUri, argKey);
            var hasProvenance = fieldProvenance.HasAnyProvenance(functionUri);
            // This test must stay identical to the one in BuildParamCsType, or the coercion
            // produces a value whose type differs from the parameter.
            return hasProvenance && mode is ParameterMode.PointAligned
                ? $"CompoundCoercion.ToListOf{compoundCsName}(args.GetValueOrDefault(\"{argKey}\"))"
                : $"CompoundCoercion.To{compoundCsName}(args.GetValueOrDefault(\"{argKey}\"))";
        }
        var primitive = BuildPrimitiveCoercion(param.Type, argKey);
        if (primitive is not null) return primitive;
        if (param.Type == "urn:atlas:vocab:NormalizationAnchor")
            return $"Convert.ToInt64(args.GetValueOrDefault(\"{argKey}\"))";
        // Unrecognised types pass the raw argument through as object?, matching the object?
        // parameter type.
        return $"args.GetValueOrDefault(\"{argKey}\")";
    }

    // Resolve the XSD scalar URI to its C# parameter type; the same URIs drive
    // the argument coercions in BuildPrimitiveCoercion. NormalizationAnchor is
    // handled by the callers rather than here.
    private static string? PrimitiveCsType(string typeUri) => typeUri switch
    {
        "http://www.w3.org/2001/XMLSchema#double"   => "double",
        "http://www.w3.org/2001/XMLSchema#float"    => "float",
        "http://www.w3.org/2001/XMLSchema#integer"  => "int",
        "http://www.w3.org/2001/XMLSchema#int"      => "int",
        "http://www.w3.org/2001/XMLSchema#long"     => "long",
        "http://www.w3.org/2001/XMLSchema#boolean"  => "bool",
        "http://www.w3.org/2001/XMLSchema#string"   => "string",
        "http://www.w3.org/2001/XMLSchema#dateTime" => "global::System.DateTime",
        _                                           => null
    };

    // args is Dictionary<string, object?> keyed by transport name (the property's leaf URI).
    // GetValueOrDefault returns null when the caller omits this argument (optional field not set);
    // Convert.ToXxx(null) returns the zero value for that type.
    // DateTime arguments are coerced via XsdCoercion.ToDateTime.
    private static string? BuildPrimitiveCoercion(string typeUri, string argKey) => typeUri switch
    {
        "http://www.w3.org/2001/XMLSchema#double"   => $"Convert.ToDouble(args.GetValueOrDefault(\"{argKey}\"))",
        "http://www.w3.org/2001/XMLSchema#float"    => $"Convert.ToSingle(args.GetValueOrDefault(\"{argKey}\"))",
        "http://www.w3.org/2001/XMLSchema#integer"  => $"Convert.ToInt32(args.GetValueOrDefault(\"{argKey}\"))",
        "http://www.w3.org/2001/XMLSchema#int"      => $"Convert.ToInt32(args.GetValueOrDefault(\"{argKey}\"))",
        "http://www.w3.org/2001/XMLSchema#long"     => $"Convert.ToInt64(args.GetValueOrDefault(\"{argKey}\"))",
        "http://www.w3.org/2001/XMLSchema#boolean"  => $"Convert.ToBoolean(args.GetValueOrDefault(\"{argKey}\"))",
        "http://www.w3.org/2001/XMLSchema#string"   => $"args.GetValueOrDefault(\"{argKey}\") as string ?? \"\"",
        "http://www.w3.org/2001/XMLSchema#dateTime" => $"global::Selravo.Atlas.Shared.Model.XsdCoercion.ToDateTime(args.GetValueOrDefault(\"{argKey}\"))",
        _ => null
    };

    // The static anchor axis falls back to a long tick. Reuse the same per-XSD-primitive
    // coercion as user-declared scalar args so date / double axes coerce correctly.
    private static string BuildAnchorCoercion(string argKey, string targetFieldTypeUri)
        => BuildPrimitiveCoercion(targetFieldTypeUri, argKey) ?? $"Convert.ToInt64(args.GetValueOrDefault(\"{argKey}\"))";


    /// <summary>
    /// Resolves the full set of metadata references needed to compile the generated functions assembly.
    /// Uses TRUSTED_PLATFORM_ASSEMBLIES as the authoritative .NET BCL list, then supplements with
    /// AppDomain assemblies for packages not in the TPA. Assemblies from libraryPaths are added last.
    /// </summary>
    private static IReadOnlyList<Microsoft.CodeAnalysis.MetadataReference> GetFunctionMetadataReferences(
        IReadOnlyDictionary<string, string>? libraryPaths)
    {
        var references = new List<Microsoft.CodeAnalysis.MetadataReference>();
        var addedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // TRUSTED_PLATFORM_ASSEMBLIES is the authoritative .NET BCL list for the current runtime.
        var tpa = (string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!;
        // A path seen more than once is added only once; the set ignores case.
        foreach (var path in tpa.Split(Path.PathSeparator))
        {
            if (File.Exists(path) && addedPaths.Add(path))
                references.Add(Microsoft.CodeAnalysis.MetadataReference.CreateFromFile(path));
        }

        // Supplement with AppDomain.CurrentDomain assemblies for packages not in TPA.
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Dynamic assemblies have no file to reference, and assemblies loaded from memory
            // report an empty Location, so both are skipped.
            if (assembly.IsDynamic) continue;
            var path = assembly.Location;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
            if (addedPaths.Add(path))
                references.Add(Microsoft.CodeAnalysis.MetadataReference.CreateFromFile(path));
        }

        if (libraryPaths is not null)
        {
            foreach (var (name, path) in libraryPaths)
            {
                // Library paths that do not exist on disk are skipped without error; the name key
                // is not used.
                if (!File.Exists(path))
                {
                    continue;
                }
                if (addedPaths.Add(path))
                    references.Add(Microsoft.CodeAnalysis.MetadataReference.CreateFromFile(path));
            }
        }

        return references;
    }

    /// <summary>
    /// Replaces any non-alphanumeric character with '_' to produce a valid C# identifier.
    /// </summary>
    private static string Sanitise(string uri) =>
        System.Text.RegularExpressions.Regex.Replace(uri, @"[^a-zA-Z0-9]", "_");

    private static Dictionary<string, CompoundTypeDescriptor> BuildCompoundTypeDescriptors(
        IOntologyStore ontology)
    {
        var definitions = (ontology.GetCompoundTypes() ?? [])
            .ToList()
            ?? new List<CompoundPropertyType>();
        if (definitions.Count == 0)
            return new Dictionary<string, CompoundTypeDescriptor>(StringComparer.Ordinal);

        var result = new Dictionary<string, CompoundTypeDescriptor>(StringComparer.Ordinal);
        foreach (var definition in definitions)
        {
            // Every descriptor is registered with an empty field array first so that fields of
            // other compounds can refer to it, whatever order the definitions come in.
            var placeholder = new CompoundFieldDescriptor[definition.Fields.Count];
            result[definition.Uri] = new CompoundTypeDescriptor(definition.Uri, placeholder);
        }

        foreach (var definition in definitions)
        {
            // The fields are filled into the same array that was registered above, so descriptors
            // that already point at this one see the completed fields.
            var fields = result[definition.Uri].Fields;
            for (var index = 0; index < definition.Fields.Count; index++)
            {
                var field = definition.Fields[index];
                // XSD primitives come first; a type URI that is neither a primitive nor a known
                // compound still gets a descriptor typed as object with no nested compound.
                if (!string.IsNullOrEmpty(field.TypeUri) && XsdTypes.IsKnownXsdPrimitive(field.TypeUri))
                {
                    var clr = XsdTypes.GetPublicClrType(field.TypeUri)
                              ?? XsdTypes.GetColumnClrType(field.TypeUri);
                    fields[index] = new CompoundFieldDescriptor(
                        field.Name, clr, field.TypeUri, null, field.IsTimeAxis);
                    continue;
                }
                // Nested compounds are linked by reference to the shared descriptor, so a
                // self-referencing or mutually referencing compound makes a cyclic object graph;
                // ValidateNoCompoundCycles rejects such graphs.
                if (!string.IsNullOrEmpty(field.TypeUri) && result.TryGetValue(field.TypeUri, out var nested))
                {
                    fields[index] = new CompoundFieldDescriptor(
                        field.Name, typeof(object), field.TypeUri, nested, field.IsTimeAxis);
                    continue;
                }
                fields[index] = new CompoundFieldDescriptor(
                    field.Name, typeof(object), field.TypeUri, null, field.IsTimeAxis);
            }
        }
        return result;
    }

    /// <summary>
    /// Refuse the build if the compound-type graph contains a directed cycle. Self-loops (a
    /// compound nested inside itself) and multi-hop loops both count.
    /// </summary>
    private static void ValidateNoCompoundCycles(
        IReadOnlyDictionary<string, CompoundTypeDescriptor> compoundTypes)
    {
        if (compoundTypes.Count == 0) return;

        var visited   = new HashSet<string>(StringComparer.Ordinal);
        var tempMarked = new HashSet<string>(StringComparer.Ordinal);
        var path      = new List<string>();

        foreach (var (uri, _) in compoundTypes)
        {
            if (!visited.Contains(uri))
                DfsCheckCompoundCycles(uri, compoundTypes, visited, tempMarked, path);
        }
    }

    private static void DfsCheckCompoundCycles(
        string uri,
        IReadOnlyDictionary<string, CompoundTypeDescriptor> compoundTypes,
        HashSet<string> visited,
        HashSet<string> tempMarked,
        List<string> path)
    {
        if (visited.Contains(uri))
            return;

        // A node that is still on the current DFS path marks a back edge, so this is a cycle;
        // visited nodes are complete and cannot be part of one.
        if (tempMarked.Contains(uri))
        {
            // Reconstruct the cycle for the error message: the suffix of the path starting at uri.
            var loopIndex = path.IndexOf(uri);
            // The cycle is closed by appending the start URI again, e.g. A → B → A.
            var cycle = path.Skip(loopIndex).Append(uri);
            throw new InvalidOperationException(
                $"Circular compound-type dependency detected: {string.Join(" → ", cycle)}");
        }

        tempMarked.Add(uri);
        path.Add(uri);

        if (compoundTypes.TryGetValue(uri, out var compound))
        {
            foreach (var field in compound.Fields)
            {
                if (field.NestedCompound is not null)
                    DfsCheckCompoundCycles(field.NestedCompound.Uri, compoundTypes, visited, tempMarked, path);
            }
        }

        // The path and temporary mark are unwound before marking visited so that later branches
        // through this node are not mistaken for cycles.
        path.RemoveAt(path.Count - 1);
        tempMarked.Remove(uri);
        visited.Add(uri);
    }

    private static void RegisterCompoundPropertyBindings(
        World world,
        IReadOnlyList<CompoundBindingPlan> plans)
    {
        if (plans.Count == 0) return;
        foreach (var plan in plans)
        {
            // Properties with no component id are skipped, with no binding registered.
            if (!world.Components.TryGetId(plan.PropertyUri, out var recordId))
                continue;
            var leafMap = new Dictionary<string, int>(plan.Leaves.Count, StringComparer.Ordinal);
            foreach (var (fieldName, leafBaseUri, _) in plan.Leaves)
            {
                // Leaves whose base predicate was never resolved are silently dropped.
                if (world.Components.TryGetId(leafBaseUri, out var leafId))
                    leafMap[fieldName] = leafId;
            }
            // The leaf map can hold fewer entries than the plan when some leaves were dropped.
            var binding = new CompoundPropertyBinding(recordId, plan.Descriptor, leafMap, plan.IsStaticStored);
            world.SetCompoundPropertyBinding(binding);
        }
    }

    private static void RegisterCompositeEntityBindings(
        World world,
        IReadOnlyList<CompositeBindingPlan> plans)
    {
        if (plans.Count == 0) return;

        foreach (var plan in plans)
        {
            if (!world.Components.TryGetId(plan.PropertyUri, out var predId))
                continue;

            var members = new Dictionary<string, int>(plan.Members.Count, StringComparer.Ordinal);
            foreach (var (childPropUri, childTypeUri) in plan.Members)
            {
                // Members whose type URI has no component id are left out of the binding.
                if (world.Components.TryGetId(childTypeUri, out var memberId))
                    members[childPropUri] = memberId;
            }

            world.SetCompositeEntityBinding(
                new CompositeEntityBinding(predId, plan.Descriptor, members));
        }
    }

    private static void DfsCheckCycles(
        (int, string) node,
        Dictionary<(int, string), List<(int, string)>> deps,
        HashSet<(int, string)> visited,
        HashSet<(int, string)> tempMarked)
    {
        if (visited.Contains(node))
            return;

        // Reaching a node that is still temporarily marked means a dependency loop among
        // calculated properties; the error names the node where the loop was detected.
        if (tempMarked.Contains(node))
            throw new InvalidOperationException(
                "Circular dependency detected in CalculatedStrategy: " +
                $"entity {node.Item1} property '{node.Item2}'");

        tempMarked.Add(node);

        if (deps.TryGetValue(node, out var dependencies))
        {
            foreach (var dependency in dependencies)
                DfsCheckCycles(dependency, deps, visited, tempMarked);
        }

        tempMarked.Remove(node);
        visited.Add(node);
    }

    private static void DfsTopological(
        (int, string) node,
        Dictionary<(int, string), List<(int, string)>> deps,
        HashSet<(int, string)> visited,
        List<(int, string)> order)
    {
        // Add returns false for a node already placed, so each node is emitted once; this does not
        // detect cycles, so DfsCheckCycles must run first.
        if (!visited.Add(node))
            return;

        if (deps.TryGetValue(node, out var dependencies))
        {
            foreach (var dependency in dependencies)
                DfsTopological(dependency, deps, visited, order);
        }

        // A node is added after all its dependencies, so the order lists dependencies before
        // dependents.
        order.Add(node);
    }

    private static readonly Lazy<PlatformReferenceCache> _platformReferenceCache =
        new Lazy<PlatformReferenceCache>(BuildPlatformReferenceCache);

    // Applies a compound RangeSpec's FieldEnumOverrides: each overridden leaf component
    // (baseUri + "." + field name) is tagged with its enum type URI.
    private static void ApplyCompoundRangeSpec(string baseUri, CompoundRangeSpec? spec, World world)
    {
        var overrides = spec?.FieldEnumOverrides;
        if (overrides is null || overrides.Count == 0) return;

        foreach (var (fieldName, enumTypeUri) in overrides)
        {
            // Override fields with no matching leaf component are ignored.
            if (world.Components.TryGetId(baseUri + "." + fieldName, out var cid))
                world.SetComponentEnumType(cid, enumTypeUri);
        }
    }

    /// <summary>
    /// Returns the parent URI when it represents a real user-declared parent class,
    /// otherwise null. Canonical-root URIs, self-references and empty strings collapse
    /// to null so the rest of the build sees a uniform "no parent" sentinel.
    /// </summary>
    internal static string? ResolveUserParent(string parent, string self)
    {
        // Empty, self-referencing and built-in root parents are all treated as having no parent.
        if (string.IsNullOrEmpty(parent) || parent == self)
            return null;
        if (parent is "urn:atlas:vocab:NodeBase"
            or "urn:atlas:vocab:RelationshipBase"
            or "urn:atlas:vocab:ContainsBase"
            or "urn:atlas:vocab:EdgeBase"
            or "urn:atlas:vocab:EnumerationType"
            or "urn:atlas:vocab:CompoundPropertyType")
            return null;
        return parent;
    }

    // 1-based line and column; on the first line the column is shifted back by the
    // 12-space indentation prepended to the function body.
    internal static (int Line, int Col) AdjustDiagnostic(Microsoft.CodeAnalysis.Text.LinePosition position)
    {
        int line = position.Line + 1;
        int col = position.Character + 1;
        // The body is emitted after a 12-space indent under "#line 1", so only the first mapped
        // line carries that indent; e.g. a raw column of 15 on line 1 becomes 3, and the result is
        // clamped to at least 1.
        if (line == 1) col = Math.Max(1, col - 12);
        return (line, col);
    }
}
