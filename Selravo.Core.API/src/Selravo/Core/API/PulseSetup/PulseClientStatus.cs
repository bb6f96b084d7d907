namespace Selravo.Core.API.PulseSetup;

/// <summary>
/// Where this host's Pulse client stands: Pulse's answer, the client and address asked, and
/// whether a secret entered in the setup form would take effect.
/// </summary>
public sealed record PulseClientStatus
{
    public PulseClientState State { get; init; }
    public string? Message { get; init; }
    public string? ClientId { get; init; }
    public string? PulseUrl { get; init; }

    /// <summary>Set when the secret is not read from the settings file the form writes.</summary>
    public PulseClientOverride? Override { get; init; }

    public bool SecretConfigured { get; init; }
    public bool CanApply { get; init; }
}

/// <summary>Where the client secret setting comes from instead of the settings file.</summary>
public sealed record PulseClientOverride(PulseClientOverrideKind Kind, string Key);
