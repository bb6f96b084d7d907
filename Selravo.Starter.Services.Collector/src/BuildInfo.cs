/// <summary>
/// Target framework moniker that the Debug launch path is built from.
/// </summary>
internal static class BuildInfo
{
    internal const string Tfm = "net10.0";
}
