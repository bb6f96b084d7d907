using System.Reflection;
using System.Runtime.Loader;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Selravo.Pulse.IdentityProvider.Sdk;

namespace Selravo.Pulse.Auth;

/// <summary>
/// Adds the external identity providers configured under <c>IdentityProviders</c>. Each entry names
/// the plug-in class that runs it in <c>Type</c> (for example
/// <c>Selravo.Pulse.IdentityProvider.OpenIDConnect.Plugin</c>); the plug-in is looked up in the
/// assemblies under <c>Plugins/&lt;dir&gt;/</c> beside the host, its settings are bound from the
/// entry and its <c>AddExternalIdentityProvider</c> registers the scheme. Whether the licence allows
/// the providers is decided at start by <see cref="IdentityProviderLicenseGate"/>.
/// </summary>
public static class IdentityProviderPlugins
{
    public const string SectionName = "IdentityProviders";

    /// <summary>The schemes registered, in configuration order.</summary>
    public static IReadOnlyList<string> AddIdentityProviderPlugins(
        this AuthenticationBuilder authentication, IConfiguration configuration, ILogger logger)
    {
        var schemes = new List<string>();
        var entries = configuration.GetSection(SectionName).GetChildren()
            .Where(entry => !string.IsNullOrWhiteSpace(entry["Type"]))
            .ToList();
        if (entries.Count == 0)
        {
            return schemes;
        }

        var pluginTypes = LoadPluginTypes(logger);

        foreach (var entry in entries)
        {
            var typeName = entry["Type"]!.Trim();
            if (!pluginTypes.TryGetValue(typeName, out var pluginType))
            {
                logger.LogError("Identity provider '{Entry}' names plug-in type {Type}, which no plug-in under Plugins provides; it is not added",
                    entry.Key, typeName);
                continue;
            }

            // IIdentityProviderPlugin<TPlugin, TConfig, TOptions>: TConfig is the settings class bound from the entry.
            var contract = pluginType.GetInterfaces().First(IsPluginContract);
            var settingsType = contract.GetGenericArguments()[1];
            var settings = entry.Get(settingsType) ?? Activator.CreateInstance(settingsType)!;

            var add = pluginType.GetMethod("AddExternalIdentityProvider", BindingFlags.Public | BindingFlags.Static)
                      ?? throw new InvalidOperationException($"{typeName} does not implement AddExternalIdentityProvider.");
            add.Invoke(null, [authentication, settings, entry.GetSection("Options")]);

            var scheme = entry["Scheme"];
            schemes.Add(scheme!);
            logger.LogInformation("Identity provider '{Entry}' added as scheme {Scheme} ({Type})", entry.Key, scheme, typeName);
        }

        return schemes;
    }

    private static bool IsPluginContract(Type type) =>
        type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IIdentityProviderPlugin<,,>);

    /// <summary>Every plug-in class found in the root assemblies of <c>Plugins/&lt;dir&gt;/&lt;dir&gt;.dll</c>.</summary>
    private static Dictionary<string, Type> LoadPluginTypes(ILogger logger)
    {
        var types = new Dictionary<string, Type>(StringComparer.Ordinal);
        var pluginsDirectory = Path.Combine(AppContext.BaseDirectory, "Plugins");
        if (!Directory.Exists(pluginsDirectory))
        {
            return types;
        }

        foreach (var directory in Directory.GetDirectories(pluginsDirectory))
        {
            var assemblyPath = Path.Combine(directory, Path.GetFileName(directory) + ".dll");
            if (!File.Exists(assemblyPath))
            {
                continue;
            }

            try
            {
                var assembly = new PluginLoadContext(assemblyPath).LoadFromAssemblyPath(assemblyPath);
                foreach (var type in assembly.GetExportedTypes().Where(t => t is { IsClass: true, IsAbstract: false } && t.GetInterfaces().Any(IsPluginContract)))
                {
                    types[type.FullName ?? type.Name] = type;
                }
            }
            catch (Exception ex) when (ex is BadImageFormatException or FileLoadException or ReflectionTypeLoadException or TypeLoadException)
            {
                logger.LogWarning("Plug-in {Path} could not be loaded: {Error}", assemblyPath, ex.Message);
            }
        }

        return types;
    }

    /// <summary>
    /// Loads a plug-in's own dependencies from its folder; an assembly the host ships (the SDK,
    /// ASP.NET Core, and every other file beside the host) is shared from the host.
    /// </summary>
    private sealed class PluginLoadContext(string pluginPath) : AssemblyLoadContext(Path.GetFileName(pluginPath))
    {
        private readonly AssemblyDependencyResolver _resolver = new(pluginPath);

        protected override Assembly? Load(AssemblyName assemblyName)
        {
            if (File.Exists(Path.Combine(AppContext.BaseDirectory, assemblyName.Name + ".dll"))
                || IsFrameworkAssembly(assemblyName))
            {
                return null;
            }

            var path = _resolver.ResolveAssemblyToPath(assemblyName);
            return path is null ? null : LoadFromAssemblyPath(path);
        }

        private static bool IsFrameworkAssembly(AssemblyName assemblyName) =>
            (AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string ?? string.Empty)
            .Split(Path.PathSeparator)
            .Any(path => string.Equals(Path.GetFileNameWithoutExtension(path), assemblyName.Name, StringComparison.OrdinalIgnoreCase));
    }
}
