using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Core.Plugins;

/// <summary>
/// One loaded plugin module: where it came from on disk, the context it
/// was loaded into, the instance, and the monitor version of that context.
/// </summary>
/// <typeparam name="TModule">Module interface.</typeparam>
/// <param name="DirectoryName">Plugin directory name.</param>
/// <param name="MainAssemblyPath">Main assembly path, when the plugin has one.</param>
/// <param name="LoadContext">The plugin's load context.</param>
/// <param name="Module">The instance from that context.</param>
/// <param name="Version">Context monitor version captured at creation.</param>
public sealed record ModuleBinding<TModule>(
    string DirectoryName,
    string? MainAssemblyPath,
    PluginLoadContext LoadContext,
    TModule Module,
    long Version)
    where TModule : class, IPluginModule
{
    /// <summary>The instance's type name (<see cref="IPluginModule.TypeName"/>).</summary>
    public string TypeName => Module.TypeName;
}

/// <summary>
/// One hot-reload cycle's result: the settled set of bindings.
/// </summary>
public sealed record ReloadedBindings<TModule>(IReadOnlyList<ModuleBinding<TModule>> Current)
    where TModule : class, IPluginModule;

/// <summary>
/// One loaded plugin module as the UI sees it: its type name, the plugin
/// directory it was loaded from, and that context's monitor version — a
/// single readable token to diff across a hot reload.
/// </summary>
public sealed record PluginBindingStatus(string TypeName, string DirectoryName, long Version);
