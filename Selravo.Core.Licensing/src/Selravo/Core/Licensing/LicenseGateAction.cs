namespace Selravo.Core.Licensing;

/// <summary>What a consumer does with the thing being admitted. See <see cref="LicenseGate.ActionFor"/>.</summary>
public enum LicenseGateAction
{
    /// <summary>Admit it.</summary>
    Allow,

    /// <summary>Admit it, and say it is over the licence.</summary>
    AllowWithWarning,

    /// <summary>Refuse it.</summary>
    Refuse,
}
