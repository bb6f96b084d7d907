/// <summary>
/// Exposes the build's .NET target framework string as a compile-time constant.
/// </summary>
internal static class BuildInfo
{
    internal const string Tfm = "net10.0";
}
