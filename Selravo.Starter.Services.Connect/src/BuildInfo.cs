/// <summary>
/// Holds the target framework moniker "net10.0" as a compile-time constant.
/// </summary>
internal static class BuildInfo { internal const string Tfm = "net10.0"; }
