namespace Selravo.Core.Agent.Providers;

/// <summary>
/// Whether Pulse's Gage module is currently licensed.
/// </summary>
public enum GagePulseLicenseState
{
    /// <summary>
    /// Licence states run from full, through a grace period, to lapsed.
    /// </summary>
    Licensed,

    InGrace,

    Lapsed,
}
