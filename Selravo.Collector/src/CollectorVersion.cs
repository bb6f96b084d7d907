using System.Reflection;
using Selravo.Portal.Client;

namespace Selravo.Collector;

/// <summary>
/// This assembly's own version, read back out of the assembly metadata it was stamped
/// into and formatted as a component version. The one source for the number, so every
/// part that reports it reports the same number in the same form.
/// </summary>
public static class CollectorVersion
{
    /// <summary>
    /// Evaluated once when the type is first used; a missing version is left to
    /// ComponentVersion.Format.
    /// </summary>
    public static string AssemblyBuild { get; } =
        // The executing assembly, not the entry assembly.
        ComponentVersion.Format(Assembly.GetExecutingAssembly().GetName().Version);
}
