namespace Selravo.Pulse.Shared.Gage;

/// <summary>The status a secretless gage client's enroll confirmation is polled to.</summary>
public enum GagePulseLicenseState
{
    /// <summary>Paid and current.</summary>
    Licensed,
    /// <summary>Past the days-after-paid window; approval and gage's grant still honor,
    /// but service is withheld until renewal — reported to gage so it degrades locally.</summary>
    InGrace,
    /// <summary>Grace ended; parked until renewal.</summary>
    Lapsed
}
