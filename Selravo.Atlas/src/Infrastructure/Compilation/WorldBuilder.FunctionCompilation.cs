using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.QueryEngine;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Infrastructure.Compilation;

public static partial class WorldBuilder
{
    /// <summary>
    /// Compiles all function implementations from the ontology and registers them
    /// into functionRegistry.  Functions whose source fails to compile are dropped
    /// from the batch and the remaining functions are compiled again.  Returns a
    /// collection of FunctionCompilationError for any function that could not be
    /// compiled.  The caller is responsible for surfacing those errors
    /// (e.g. via ontology.PutInterpretation).
    ///
    /// libraryPaths maps each library name to its resolved assembly file path; those
    /// assemblies are added as compilation references.  Pass an empty dictionary
    /// (the default) when no libraries are installed.
    /// </summary>
    private static (IReadOnlyList<FunctionCompilationError> Errors, IReadOnlyList<CompoundCompilationError> CompoundErrors) CompileFunctions(
        IOntologyStore ontology,
        FunctionRegistry functionRegistry,
        IReadOnlyDictionary<string, string>? libraryPaths = null,
        IReadOnlyDictionary<string, CompoundTypeDescriptor>? compoundTypes = null,
        FieldProvenanceIndex? fieldProvenance = null)
    {
        var functions = ontology.GetFunctions()
            .Where(f => f.Implementation?.Body != null)
            .ToList();

        var codegen = CompoundCodeGen.Generate(compoundTypes);

        // Compound codegen errors are returned even when there are no functions to compile.
        if (functions.Count == 0)
        {
            // No regular functions — still compile compound classes if any defined.
            if (codegen.SyntaxTrees.Count > 0) CompileCompoundsOnly(codegen, compoundTypes!, functionRegistry, libraryPaths);
            // The cast fixes the collection expression's target type so the tuple matches the
            // return type.
            var noFuncErrors = (IReadOnlyList<FunctionCompilationError>)[];
            return (noFuncErrors, codegen.Errors);
        }

        var referencesResults = GetFunctionMetadataReferences(libraryPaths);

        var compoundNames = codegen.TypeNamesByUri;

        var targets = new Dictionary<string, FunctionTarget>(StringComparer.Ordinal);
        foreach (var func in functions)
            targets[func.Uri] = ResolveFunctionTarget(func.Uri);

        var collisionErrors = new List<FunctionCompilationError>();
        var collided = new HashSet<string>(StringComparer.Ordinal);

        // Marks every function in a clashing group as collided, not just the later ones, so no
        // survivor depends on input order. Already collided functions are excluded so the second
        // pass never reports a URI twice; the throw guards that rule.
        void UniqifyKeys(Func<FunctionDefinition, string> keySelector, string kind)
        {
            var groups = functions
                .Where(f => !collided.Contains(f.Uri))
                .GroupBy(keySelector, StringComparer.Ordinal)
                .Where(g => g.Count() > 1)
                .ToList();
            if (groups.Count == 0) return;
            foreach (var grp in groups)
            {
                // Ordinal ordering keeps error text stable across runs for the same set of
                // clashing URIs.
                var uris = grp.Select(f => f.Uri).OrderBy(u => u, StringComparer.Ordinal).ToList();
                foreach (var u in uris)
                {
                    var sameKey = uris.Where(o => !string.Equals(o, u, StringComparison.Ordinal)).ToList();
                    var reason = $"Duplicate generated {kind} `{keySelector(functions.First(f => f.Uri == u))}` collides with function(s) " +
                                 string.Join(", ", sameKey.Select(u => $"`{u}`")) + ".";
                    collisionErrors.Add(new FunctionCompilationError(u, [reason]));
                    if (!collided.Add(u))
                        throw new InvalidOperationException($"Already marked '{u}' as collided");
                }
            }
        }

        // Signature clashes are checked first; a function dropped here is skipped by the adapter
        // class check below.
        UniqifyKeys(f => FunctionSignatureKey(f, targets[f.Uri], compoundNames, fieldProvenance), "method signature");
        // Two distinct URIs can sanitise to the same identifier, for example when they differ only
        // in characters Sanitise replaces, giving duplicate adapter class names.
        UniqifyKeys(f => "CompiledFunctions.F_" + Sanitise(f.Uri), "adapter class name");

        if (collided.Count > 0)
            functions = functions.Where(f => !collided.Contains(f.Uri)).ToList();

        var compileErrors = new List<FunctionCompilationError>(collisionErrors);
        var pending = functions.ToList();

        // Each round recompiles only the survivors; one broken body would otherwise fail the whole
        // batch.
        while (pending.Count > 0)
        {
            var pendingUris = new HashSet<string>(pending.Select(f => f.Uri), StringComparer.Ordinal);
            var source = BuildFunctionsSource(pending, targets, compoundNames, fieldProvenance);

            // The generated function source gets an empty path while each function body is
            // expected to map to its own URI, presumably through line directives, so a
            // diagnostic's mapped path identifies which function broke. Compound trees are
            // included every round so function bodies can reference the generated record types.
            var (bytes, diags) = TryEmit(codegen.SyntaxTrees.Append(CSharpSyntaxTree.ParseText(source, path: "")).ToList(), referencesResults);
            if (bytes is not null)
            {
                LoadAndBind(bytes, pending, compoundTypes!, codegen.TypeNamesByUri, functionRegistry);
                break;
            }

            var brokenByUri = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var d in diags)
            {
                var path = d.Location.GetMappedLineSpan().Path;
                // Diagnostics mapped to a path that is not a pending URI come from the shared
                // wrapper or compound code; they are not attributed to any one function here.
                if (!pendingUris.Contains(path)) continue; // an error in our wrapper
                if (!brokenByUri.TryGetValue(path, out var lines))
                    brokenByUri[path] = lines = [];
                lines.Add(d.ToString()); // e.g. error CS0029: ... (line 2, col 24)
            }

            // No per-file errors means the failure isn't ours to retry — fail the remainder.
            if (brokenByUri.Count == 0)
            {
                var compilationLines = diags.Select(d => d.ToString()).ToList();
                foreach (var f in pending)
                    compileErrors.Add(new FunctionCompilationError(f.Uri, compilationLines));
                pending.Clear();
                break;
            }

            foreach (var (uri, lines) in brokenByUri)
                compileErrors.Add(new FunctionCompilationError(uri, lines));
            // Every round either emits, clears pending, or removes at least one function, so the
            // retry loop always terminates.
            pending.RemoveAll(f => brokenByUri.ContainsKey(f.Uri));
        }

        // No function batch was emitted — compile compound classes on their own.
        if (pending.Count == 0 && codegen.SyntaxTrees.Count > 0)
            CompileCompoundsOnly(codegen, compoundTypes!, functionRegistry, libraryPaths);

        return (compileErrors, codegen.Errors);
    }

    /// <summary>
    /// Compiles a single function's C# body and returns position-mapped diagnostics
    /// suitable for the Function Workbench's live red-squiggle preview. Unlike
    /// <see cref="CompileFunctions"/>, this builds the compound types from the ontology
    /// but compiles only <paramref name="func"/> into the emitted assembly — its errors are
    /// returned with 1-based line/col positions mapped back into <paramref name="func"/>'s
    /// own body. A compilation failure just yields a non-empty diagnostics list.
    /// </summary>
    internal static IReadOnlyList<FunctionCompileDiagnostic> CompileFunctionPreview(
        FunctionDefinition func,
        IOntologyStore ontology,
        IReadOnlyDictionary<string, string>? libraryPaths)
    {
        if (func.Implementation?.Body is null)
            return [];

        var compoundTypes = BuildCompoundTypeDescriptors(ontology);
        // Cycles are rejected before codegen because mutually containing record structs cannot be
        // laid out.
        ValidateNoCompoundCycles(compoundTypes);

        var functions = new List<FunctionDefinition> { func };

        var fieldProvenance = BuildFieldProvenanceIndex(ontology, functions);

        var codegen = CompoundCodeGen.Generate(compoundTypes);

        var targets = new Dictionary<string, FunctionTarget>(StringComparer.Ordinal)
        {
            [func.Uri] = ResolveFunctionTarget(func.Uri)
        };

        var source = BuildFunctionsSource(functions, targets, codegen.TypeNamesByUri, fieldProvenance);

        // Unlike the batch path, the function tree comes first here, though tree order does not
        // change which diagnostics are reported.
        var trees = new List<Microsoft.CodeAnalysis.SyntaxTree>(codegen.SyntaxTrees.Count + 1)
        {
            Microsoft.CodeAnalysis.CSharp.CSharpSyntaxTree.ParseText(source, path: "")
        };
        trees.AddRange(codegen.SyntaxTrees);

        var references = GetCachedFunctionMetadataReferences(libraryPaths);
        var diagnostics = EmitPreviewDiagnostics(trees, references);

        // Warnings are kept as well as errors so the preview can show both; compound-code
        // diagnostics are collapsed to the body start by MapPreviewDiagnostic.
        return diagnostics.Select(d => MapPreviewDiagnostic(d, func.Uri)).ToList();
    }

    /// <summary>
    /// Emits an in-memory Roslyn assembly for the given trees and returns only its
    /// errors/warnings — no IL byte array kept, nothing loaded into a collectible context.
    /// Used by <see cref="CompileFunctionPreview"/>.
    /// </summary>
    private static IReadOnlyList<Diagnostic> EmitPreviewDiagnostics(
        IReadOnlyList<Microsoft.CodeAnalysis.SyntaxTree> trees,
        IReadOnlyList<Microsoft.CodeAnalysis.MetadataReference> references)
    {
        // Nullable context is enabled only for the preview, so it may show nullable warnings the
        // batch compile never reports.
        var compilation = Microsoft.CodeAnalysis.CSharp.CSharpCompilation.Create(
            $"AtlasFunctionPreview_{Guid.NewGuid():N}",
            trees,
            references,
            new Microsoft.CodeAnalysis.CSharp.CSharpCompilationOptions(
                Microsoft.CodeAnalysis.OutputKind.DynamicallyLinkedLibrary,
                optimizationLevel: Microsoft.CodeAnalysis.OptimizationLevel.Release,
                nullableContextOptions: Microsoft.CodeAnalysis.NullableContextOptions.Enable));

        using var ms = new MemoryStream();
        var emitResult = compilation.Emit(ms);

        // Info and hidden diagnostics are dropped; the emitted image in ms is discarded.
        return [.. emitResult.Diagnostics.Where(d =>
            d.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error ||
            d.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Warning)];
    }

    private static FunctionCompileDiagnostic MapPreviewDiagnostic(Diagnostic diagnostic, string functionUri)
    {
        var severity = diagnostic.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Warning ? "Warning" : "Error";
        var location = diagnostic.Location.GetMappedLineSpan();

        // Paths compare ordinally; only diagnostics mapped into this function's own URI keep their
        // real positions.
        if (location.Path != functionUri)
        {
            // The diagnostic lies outside the function's own body (e.g. in generated
            // compound code) — fall back to a span at the start of the body.
            return new FunctionCompileDiagnostic(
                diagnostic.Id,
                severity,
                diagnostic.GetMessage(),
                StartLine: 1, StartColumn: 1, EndLine: 1, EndColumn: 1);
        }

        // Roslyn positions are zero-based; for example line 0, character 4 becomes line 1, column
        // 5.
        var (startLine, startColumn) = (location.StartLinePosition.Line + 1, location.StartLinePosition.Character + 1);
        var (endLine, endColumn) = (location.EndLinePosition.Line + 1, location.EndLinePosition.Character + 1);
        return new FunctionCompileDiagnostic(diagnostic.Id, severity, diagnostic.GetMessage(), startLine, startColumn, endLine, endColumn);
    }

    private static PlatformReferenceCache BuildPlatformReferenceCache()
    {
        var references = new List<Microsoft.CodeAnalysis.MetadataReference>();
        // Case-insensitive so the same file listed with different casing is referenced once;
        // duplicate references would cause ambiguity errors.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The trusted platform list is a single string joined by the OS path separator.
        var trustedPaths = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!)
            .Split(Path.PathSeparator);
        foreach (var path in trustedPaths)
        {
            if (File.Exists(path) && paths.Add(path))
                references.Add(Microsoft.CodeAnalysis.MetadataReference.CreateFromFile(path));
        }

        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Dynamic and in-memory assemblies have no file to reference, so they are skipped.
            if (asm.IsDynamic) continue;
            var path = asm.Location;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
            if (paths.Add(path))
                references.Add(Microsoft.CodeAnalysis.MetadataReference.CreateFromFile(path));
        }

        return new PlatformReferenceCache(references, paths);
    }

    /// <summary>
    /// Returns the cached platform (CoreCLR framework) assemblies plus references for any
    /// caller-supplied library assemblies not already cached.
    /// </summary>
    private static IReadOnlyList<Microsoft.CodeAnalysis.MetadataReference> GetCachedFunctionMetadataReferences(
        IReadOnlyDictionary<string, string>? libraryPaths)
    {
        var cached = _platformReferenceCache.Value;

        if (libraryPaths is null || libraryPaths.Count == 0)
            return cached.References;

        var references = new List<Microsoft.CodeAnalysis.MetadataReference>(cached.References);
        // Seeding from cached paths stops a library that is also a loaded platform or app assembly
        // from being added twice. Missing library files are silently skipped.
        var seen = new HashSet<string>(cached.Paths, StringComparer.OrdinalIgnoreCase);
        foreach (var (_, path) in libraryPaths)
        {
            if (File.Exists(path) && seen.Add(path))
                references.Add(Microsoft.CodeAnalysis.MetadataReference.CreateFromFile(path));
        }
        return references;
    }

    /// <summary>
    /// Compiles <paramref name="trees"/> into an in-memory .NET assembly and returns its
    /// bytes plus any emit-time error diagnostics, without loading or binding anything —
    /// <see cref="LoadAndBind(byte[], IReadOnlyList{FunctionDefinition}, IReadOnlyDictionary{string, CompoundTypeDescriptor}, IReadOnlyDictionary{string, string}, FunctionRegistry)"/>
    /// owns that once a non-failing emit is accepted.
    /// </summary>
    private static (byte[]? Image, IReadOnlyList<Diagnostic> Errors) TryEmit(
        IReadOnlyList<Microsoft.CodeAnalysis.SyntaxTree> trees,
        IReadOnlyList<Microsoft.CodeAnalysis.MetadataReference> references)
    {
        var compilation = Microsoft.CodeAnalysis.CSharp.CSharpCompilation.Create(
            $"AtlasFunctions_{Guid.NewGuid():N}",
            trees,
            references,
            new Microsoft.CodeAnalysis.CSharp.CSharpCompilationOptions(
                Microsoft.CodeAnalysis.OutputKind.DynamicallyLinkedLibrary,
                optimizationLevel: Microsoft.CodeAnalysis.OptimizationLevel.Release));

        using var ms = new MemoryStream();
        var emitResult = compilation.Emit(ms);

        if (emitResult.Success)
            return (ms.ToArray(), []);

        // Only errors are returned, so warnings never count against a function in the retry loop.
        var errors = emitResult.Diagnostics
            .Where(d => d.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error)
            .ToList();
        return (null, errors);
    }

    /// <summary>
    /// Loads a freshly emitted assembly image, binds each compiled function delegate into
    /// <paramref name="functionRegistry"/>, and binds any generated compound types.
    /// </summary>
    private static void LoadAndBind(
        byte[] image,
        IReadOnlyList<FunctionDefinition> functions,
        IReadOnlyDictionary<string, CompoundTypeDescriptor> compoundTypes,
        IReadOnlyDictionary<string, string> typeNamesByUri,
        FunctionRegistry functionRegistry)
    {
        using var stream = new MemoryStream(image);
        var assembly = LoadAndRegister(stream, functions, functionRegistry);
        // A null assembly means loading or registration failed, and compounds are then left
        // unbound.
        if (assembly is not null)
            BindGeneratedCompoundTypes(assembly, compoundTypes, typeNamesByUri, functionRegistry);
    }

    /// <summary>Compiles only the compound record struct classes (no functions) and binds their real Types.</summary>
    private static void CompileCompoundsOnly(
        CompoundCodeGen.CompoundCodegenResult codegen,
        IReadOnlyDictionary<string, CompoundTypeDescriptor> compoundTypes,
        FunctionRegistry functionRegistry,
        IReadOnlyDictionary<string, string>? libraryPaths)
    {
        var references = GetFunctionMetadataReferences(libraryPaths);
        var compilation = Microsoft.CodeAnalysis.CSharp.CSharpCompilation.Create(
            $"AtlasFunctions_{Guid.NewGuid():N}",
            codegen.SyntaxTrees,
            references,
            new Microsoft.CodeAnalysis.CSharp.CSharpCompilationOptions(
                Microsoft.CodeAnalysis.OutputKind.DynamicallyLinkedLibrary,
                optimizationLevel: Microsoft.CodeAnalysis.OptimizationLevel.Release));

        using var ms = new MemoryStream();
        var emitResult = compilation.Emit(ms);
        // A failed compounds-only emit leaves every descriptor unbound without reporting anything.
        if (!emitResult.Success) return;

        // Emit leaves the stream at its end; loading needs it rewound.
        ms.Position = 0;
        var assembly = LoadAndRegister(ms, [], functionRegistry);
        if (assembly is not null)
            BindGeneratedCompoundTypes(assembly, compoundTypes, codegen.TypeNamesByUri, functionRegistry);
    }

    /// <summary>
    /// After assembly loading, resolves each compiled compound type descriptor's real
    /// generated record struct Type by name and binds it in place.
    /// </summary>
    private static void BindGeneratedCompoundTypes(
        Assembly assembly,
        IReadOnlyDictionary<string, CompoundTypeDescriptor> compoundTypes,
        IReadOnlyDictionary<string, string> typeNamesByUri,
        FunctionRegistry functionRegistry)
    {
        foreach (var (uri, descriptor) in compoundTypes)
        {
            // Descriptors without a generated name are skipped and stay unbound.
            if (!typeNamesByUri.TryGetValue(uri, out var csharpName)) continue;
            var fullName = "CompiledCompounds." + csharpName;
            // Generated compounds live in the CompiledCompounds namespace; a type not found by
            // that full name is skipped.
            var type = assembly.GetType(fullName);
            if (type is null) continue;

            var getters = BuildFieldGetters(type, descriptor);
            descriptor.BindGenerated(type, getters);
            functionRegistry.TrackBoundCompound(descriptor);
        }
    }

    /// <summary>
    /// Builds a <c>field name → object getter</c> map for a bound compound's generated
    /// record struct, via expression-tree compilation of each field's public instance property
    /// (e.g. <c>(instance) =&gt; (object)((TCompound)instance).x</c>).
    /// </summary>
    private static IReadOnlyDictionary<string, Func<object, object>> BuildFieldGetters(
        Type recordStructType, CompoundTypeDescriptor descriptor)
    {
        var getters = new Dictionary<string, Func<object, object>>(descriptor.Fields.Length, StringComparer.Ordinal);
        var identifiers = CompoundCodeGen.FieldIdentifiers(descriptor);
        for (var i = 0; i < descriptor.Fields.Length; i++)
        {
            var field = descriptor.Fields[i];
            // Properties are looked up by the field's generated identifier, but getters are keyed
            // by the field's original name so callers use ontology names.
            var safeName = identifiers[i];
            var prop = recordStructType.GetProperty(safeName, BindingFlags.Public | BindingFlags.Instance);
            // A field with no matching public instance property gets no getter rather than
            // throwing.
            if (prop is null) continue;

            var param = Expression.Parameter(typeof(object), "instance");
            var cast = Expression.Convert(param, recordStructType);
            var access = Expression.Property(cast, prop);
            // Boxing through Convert lets value-typed fields be returned as object.
            var boxed = Expression.Convert(access, typeof(object));
            getters[field.Name] = Expression.Lambda<Func<object, object>>(boxed, param).Compile();
        }
        return getters;
    }
}
