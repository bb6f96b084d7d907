using System;
using System.Reflection;
using Selravo.Portal.Client;

namespace Selravo.Historian.App;

/// <summary>
/// Single source of truth for the Historian host's running build version, resolved once
/// from the executing <see cref="Assembly"/>.
/// </summary>
public static class HistorianVersion
{
    /// <summary>The Historian host's executing assembly build, formatted by
    /// <see cref="ComponentVersion.Format"/>.</summary>
    public static string AssemblyBuild { get; } = ComponentVersion.Format(Assembly.GetExecutingAssembly().GetName().Version);
}
