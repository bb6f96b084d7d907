/*
 * Formats this assembly's version once for every diagnostics payload.
 */
using System.Reflection;
using Selravo.Portal.Client;

namespace Selravo.Connect;

public static class ConnectorVersion
{
    public static string AssemblyBuild { get; } = ComponentVersion.Format(Assembly.GetExecutingAssembly().GetName().Version);
}
