using System.Reflection;

using Selravo.Portal.Client;

namespace Selravo.Pulse.App;

/// <summary>
/// The headline version of this running instance, and nothing more.
/// </summary>
public static class PulseVersion
{
    /// <summary>
    /// Computed once, on first access to the type, from the executing assembly's version; it does
    /// not change while the process runs.
    /// </summary>
    public static string AssemblyBuild { get; } =
        ComponentVersion.Format(Assembly.GetExecutingAssembly().GetName().Version);
}
