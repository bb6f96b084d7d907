using System.Reflection;
using Selravo.Portal.Client;

namespace Selravo.Bridge;

/// <summary>The Bridge's build version.</summary>
public static class BridgeVersion
{
    /// <summary>The component build (<c>major.minor.build</c>) of this Bridge assembly.</summary>
    public static string AssemblyBuild { get; } =
        ComponentVersion.Format(Assembly.GetExecutingAssembly().GetName().Version);
}
