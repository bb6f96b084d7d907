using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

using Serilog;

using Selravo.Explorer.Source.Abstractions.Interfaces;

namespace Selravo.Explorer.Services;

/// <summary>
/// Finds source-type plugin modules and validates inter-plugin invariants at DI-setup time.
/// Validation lives here rather than on the manifest / factory so the runtime path stays
/// branch-free - duplicates fail at boot, once.
/// </summary>
public static class SourceModuleDiscovery
{
    /// <summary>
    /// Name prefix of the assemblies that contribute source plugins; only assemblies in the
    /// default load context whose name starts with it are scanned.
    /// </summary>
    private const string SourceAssemblyPrefix = "Selravo.Explorer.Source.";

    public static IReadOnlyList<ISourcePluginModule> Discover(IEnumerable<Assembly>? assemblies = null)
    {
        // An explicit assembly list replaces the prefix scan entirely, even when it is empty.
        IEnumerable<Assembly> source = assemblies
            ?? AssemblyLoadContext.Default.Assemblies.Where(a =>
                a.GetName().Name?.StartsWith(SourceAssemblyPrefix, StringComparison.Ordinal) == true);

        List<ISourcePluginModule> modules = [];

        foreach (Assembly assembly in source)
        {
            Type[] types;

            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Don't silently swallow plugin types that failed to load: their constructors
                // will never run, leaving the host with partial plugin state and no signal
                // that anything went wrong. Log the loader failures so the broken module
                // dependency is visible.
                Log.Warning(e,
                    "Source assembly {Assembly} partially failed to load; {FailedCount} type(s) dropped. Loader errors: {LoaderErrors}",
                    assembly.GetName().Name,
                    e.LoaderExceptions.Length,
                    string.Join(" | ", e.LoaderExceptions.Where(e => e is not null).Select(e => e.Message)));
                // Types that failed to load come back as null entries in e.Types and are filtered
                // out, so only the loadable types are scanned.
                types = [.. e.Types.Where(t => t!=null)];
            }

            foreach (Type type in types)
            {
                // Only concrete module types with a public parameterless constructor can be
                // instantiated here.
                if (type is null 
                    || type.IsAbstract 
                    || type.IsInterface 
                    || typeof(ISourcePluginModule).IsAssignableFrom(type) is false 
                    || type.GetConstructor(Type.EmptyTypes) is null)
                {
                    continue;
                }

                // Each matching type yields a fresh instance; the constructor check above makes
                // CreateInstance succeed for the types that pass it.
                modules.Add((ISourcePluginModule)Activator.CreateInstance(type)!);
            }
        }

        // Duplicates throw here, at discovery, before any module reaches the registry.
        return Validate(modules);
    }

    /// <summary>
    /// Discovers <see cref="ISourceLibraryMigrations"/> declarations from the loaded
    /// <c>Selravo.Explorer.Source.*</c> assemblies. Returns every declaration; no invariants
    /// are enforced here.
    /// </summary>
    public static IReadOnlyList<ISourceLibraryMigrations> DiscoverLibraryMigrations(IEnumerable<Assembly>? assemblies = null)
    {
        IEnumerable<Assembly> source = assemblies
            ?? AssemblyLoadContext.Default.Assemblies.Where(a =>
                a.GetName().Name?.StartsWith(SourceAssemblyPrefix, StringComparison.Ordinal) == true);

        List<ISourceLibraryMigrations> migrations = [];

        foreach (Assembly assembly in source)
        {
            Type[] types;

            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                Log.Warning(e,
                    "Source assembly {Assembly} partially failed to load; {FailedCount} type(s) dropped. Loader errors: {LoaderErrors}",
                    assembly.GetName().Name,
                    e.LoaderExceptions.Length,
                    string.Join(" | ", e.LoaderExceptions.Where(e => e is not null).Select(e => e.Message)));
                // Same partial-load handling as in Discover: the loadable types are kept and the
                // failures are logged.
                types = [.. e.Types.Where(t => t is not null)];
            }

            foreach (Type type in types)
            {
                if (type is null
                    || type.IsAbstract
                    || type.IsInterface
                    || typeof(ISourceLibraryMigrations).IsAssignableFrom(type) is false
                    || type.GetConstructor(Type.EmptyTypes) is null)
                {
                    continue;
                }

                migrations.Add((ISourceLibraryMigrations)Activator.CreateInstance(type)!);
            }
        }

        // Unlike Discover, nothing is validated here, so duplicate migration declarations are
        // returned as found.
        return migrations;
    }

    public static IReadOnlyList<ISourcePluginModule> Validate(IReadOnlyList<ISourcePluginModule> modules)
    {
        // Case-insensitive to match SourceModuleRegistry's lookup, so "Foo" and "foo" count as a
        // duplicate.
        HashSet<string> seenTypes = new(StringComparer.OrdinalIgnoreCase);

        foreach (ISourcePluginModule module in modules)
        {
            if (seenTypes.Add(module.TypeName) is false)
            {
                throw new InvalidOperationException(
                    $"Duplicate source-type token '{module.TypeName}' detected during module discovery. " +
                    $"Each ISourcePluginModule must contribute a distinct TypeName.");
            }
        }

        return modules;
    }
}
