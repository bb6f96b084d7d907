using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;

using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Infrastructure.Compilation;

public static class AssemblyCompiler
{
    public static byte[] Compile(string source, string assemblyName = "CompiledWorld")
    {
        SyntaxTree syntaxTree = CSharpSyntaxTree.ParseText(source);

        List<MetadataReference> references = GetMetadataReferences();

        CSharpCompilation compilation = CSharpCompilation.Create(
            assemblyName,
            [syntaxTree],
            references,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Release));

        using MemoryStream pdbStream = new();
        // Emit writes the compiled assembly image into this stream. Diagnostics come back in the
        // result rather than as exceptions.
        EmitResult result = compilation.Emit(pdbStream);

        if (!result.Success)
        {
            // Only error-severity diagnostics are reported. Warnings alone never fail the build.
            IEnumerable<string> errors = result.Diagnostics
                .Where(d => d.Severity == DiagnosticSeverity.Error)
                .Select(d => d.ToString());
            throw new InvalidOperationException("Compilation failed:\n" + string.Join("\n", errors));
        }

        return pdbStream.ToArray();
    }

    /// <summary>
    /// Writes the source to a file, compiles it and saves the assembly bytes to a file on disk.
    /// </summary>
    public static string CompileToFile(string source, string outputDirectory, string assemblyName = "CompiledWorld")
    {
        Directory.CreateDirectory(outputDirectory);
        string sourceFile = Path.Combine(outputDirectory, $"{assemblyName}.cs");
        // The source is written before compiling, so it stays on disk for inspection even when
        // Compile throws.
        File.WriteAllText(sourceFile, source);

        byte[] bytes = Compile(source, assemblyName);
        string dllFile = Path.Combine(outputDirectory, $"{assemblyName}.dll");
        File.WriteAllBytes(dllFile, bytes);

        return dllFile;
    }

    /// <summary>
    /// Loads a compiled assembly from bytes and returns the IWorldFactory instance.
    /// </summary>
    public static IWorldFactory LoadFactory(byte[] assemblyBytes)
    {
        // Each call gets its own uniquely named collectible context, so the same assembly bytes
        // can be loaded again side by side. The returned factory keeps the context alive until
        // nothing references it.
        System.Runtime.Loader.AssemblyLoadContext loadContext = new($"WorldFactory_{Guid.NewGuid():N}", isCollectible: true);

        using MemoryStream stream = new(assemblyBytes);
        System.Reflection.Assembly assembly = loadContext.LoadFromStream(stream);

        // Only the first concrete IWorldFactory implementation is used. GetTypes throws if any
        // type in the assembly cannot be loaded.
        Type factoryType = assembly.GetTypes()
            .FirstOrDefault(t => typeof(IWorldFactory).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract)
            ?? throw new InvalidOperationException("No IWorldFactory implementation found in compiled assembly.");

        return (IWorldFactory)Activator.CreateInstance(factoryType)!;
    }

    /// <summary>
    /// Loads a compiled assembly from a DLL file on disk.
    /// </summary>
    public static IWorldFactory LoadFactory(string dllPath)
    {
        byte[] bytes = File.ReadAllBytes(dllPath);
        return LoadFactory(bytes);
    }

    /// <summary>
    /// The references are every trusted platform assembly plus the model assembly, so generated
    /// source can use World types.
    /// </summary>
    private static List<MetadataReference> GetMetadataReferences()
    {
        List<MetadataReference> references = [];

        // Get all trusted platform assemblies
        string[] trustedAssemblies = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator);

        foreach (string path in trustedAssemblies)
        {
            // Paths that do not exist on disk are skipped, because CreateFromFile would throw on
            // them.
            if (File.Exists(path))
            {
                references.Add(MetadataReference.CreateFromFile(path));
            }
        }

        // Explicitly add the assembly containing the World model type
        // (in case the model assembly isn't on the trusted platform list in dev)
        string? modelAssemblyPath = typeof(World).Assembly.Location;
        // Location is empty for assemblies loaded from bytes. The ordinal-ignore-case check skips
        // a path already added from the trusted platform list.
        if (!string.IsNullOrEmpty(modelAssemblyPath) && !trustedAssemblies.Contains(modelAssemblyPath, StringComparer.OrdinalIgnoreCase))
        {
            references.Add(MetadataReference.CreateFromFile(modelAssemblyPath));
        }

        return references;
    }
}
