/// <summary>
/// Tfm must match the project's target framework, or the debug launch path points at a missing
/// folder.
/// </summary>
internal static class BuildInfo
{
    /// <summary>Target framework moniker used in debug build-output launch paths.</summary>
    internal const string Tfm = "net10.0";
}
