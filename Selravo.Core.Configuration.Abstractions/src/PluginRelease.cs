using System.Reflection;

using Selravo.Core.Configuration.Migration;

namespace Selravo.Core.Configuration.Abstractions;

/// <summary>The release a plug-in was built as, which is the schema version its settings are written at.</summary>
public static class PluginRelease
{
    /// <summary>The release of the assembly that holds <typeparamref name="T"/>.</summary>
    public static SemVer Of<T>() => Of(typeof(T).Assembly);

    /// <summary>
    /// The informational version of the assembly (build metadata dropped), else its assembly version.
    /// </summary>
    public static SemVer Of(Assembly assembly)
    {
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (SemVer.TryParse(informational, out var version))
            return version;

        var name = assembly.GetName().Version;
        return name is null ? SemVer.Zero : new SemVer(name.Major, Math.Max(name.Minor, 0), Math.Max(name.Build, 0));
    }
}
