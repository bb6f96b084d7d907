using System.Reflection;
using Selravo.Portal.Client;

namespace Selravo.Atlas.Infrastructure.Licensing;

/// <summary>
/// This build's version — the single source of truth the tracker (#1143) shows in its Version row.
/// </summary>
/// <remarks>
/// <b>Build-derived, not a stored constant</b>: it is formatted from the version the executing assembly
/// carries (#1189).
/// </remarks>
public static class AtlasVersion
{
    /// <summary>
    /// This build's assembly version, formatted for display — what the tracker's Version row shows (#1143).
    /// </summary>
    public static string AssemblyBuild { get; } =
        ComponentVersion.Format(Assembly.GetExecutingAssembly().GetName().Version);
}
