using System.Reflection;
using System.Runtime.Loader;

namespace Selravo.Core.Plugins;

/// <summary>
/// Collectible per-plugin load context. Assemblies whose simple name appears in the
/// shared-host set are resolved from the default context so plugin code sees the same
/// <see cref="Type"/> instances as the host; everything else is loaded from the plugin
/// directory using the plugin's own <c>.deps.json</c>.
/// </summary>
public sealed class PluginLoadContext : AssemblyLoadContext
{
    private readonly System.Collections.Generic.IReadOnlySet<string> _sharedAssemblies;
    private readonly AssemblyDependencyResolver _resolver;

    /// <summary>
    /// Creates a load context for the plugin whose entry assembly is at
    /// <paramref name="mainAssemblyPath"/>, sharing <paramref name="sharedAssemblies"/>
    /// with the default host context.
    /// </summary>
    /// <param name="name">Context name including the plugin directory and a version suffix.</param>
    /// <param name="mainAssemblyPath">Absolute path to the plugin's entry assembly.</param>
    /// <param name="sharedAssemblies">Simple names resolved from the default context (host assemblies).</param>
    public PluginLoadContext(string name, string mainAssemblyPath, IReadOnlyCollection<string> sharedAssemblies)
        : base(name, isCollectible: true)
    {
        // A caller-supplied set keeps its own comparer; only the fallback copy matches names
        // case-insensitively.
        _sharedAssemblies = sharedAssemblies as System.Collections.Generic.IReadOnlySet<string> ??
                            new System.Collections.Generic.HashSet<string>(sharedAssemblies, StringComparer.OrdinalIgnoreCase);
        // Resolution uses the entry assembly's .deps.json, so dependencies come from the plugin
        // folder rather than the host's probing paths.
        _resolver = new AssemblyDependencyResolver(mainAssemblyPath);
        MainAssemblyPath = mainAssemblyPath;
    }

    /// <summary>Absolute path to the plugin's entry assembly this context was created for.</summary>
    public string MainAssemblyPath { get; }

    /// <inheritdoc />
    protected override Assembly? Load(AssemblyName assemblyName)
    {
        var simpleName = assemblyName.Name;
        if (simpleName != null && _sharedAssemblies.Contains(simpleName))
        {
            // Returning null delegates to Default, which resolves the host copy and keeps
            // type identity across the boundary.
            return null;
        }

        var resolved = _resolver.ResolveAssemblyToPath(assemblyName);
        if (resolved != null)
            return LoadFromAssemblyPath(resolved);

        // Returning null falls back to Default, so assemblies that are neither shared nor listed
        // still bind to host copies when the host has them.
        return null;
    }

    /// <inheritdoc />
    protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
    {
        var resolved = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        // IntPtr.Zero passes the native-library lookup back to the runtime's default probing.
        return resolved != null ? LoadUnmanagedDllFromPath(resolved) : IntPtr.Zero;
    }
}
