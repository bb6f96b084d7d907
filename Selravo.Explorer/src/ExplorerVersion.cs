/*
 * Exposes the running assembly's version, formatted once, for display.
 */
using System.Reflection;
using Selravo.Portal.Client;

namespace Selravo.Explorer;

public static class ExplorerVersion
{
    public static string AssemblyBuild { get; } = ComponentVersion.Format(Assembly.GetExecutingAssembly().GetName().Version);
}
