namespace Selravo.Connect.Aveva.PiSystem;

/// <summary>
/// Result of the endpoint connectivity check — only the product version.
/// </summary>
public sealed record PiWebApiServerInfo(string ProductVersion);
