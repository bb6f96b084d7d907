namespace Selravo.Core.API.PulseSetup;

/// <summary>
/// Result of asking Pulse whether it accepts this host's client; only Rejected sends a failed
/// sign-in to the setup form.
/// </summary>
public enum PulseClientState
{
    /// <summary>Asked, and Pulse had nothing to refuse.</summary>
    Ok,

    /// <summary>Asked, and Pulse refused.</summary>
    Rejected,

    /// Could not be asked at all — the address is wrong, or the listener is down.
    Unreachable
}

/// <summary>
/// Where a setting for a refused client came from.
/// </summary>
public enum PulseClientOverrideKind
{
    /// A value the service starter supplies.
    ServiceStarter,
    /// <summary>
    /// Override sources a refused client's setting may come from, alongside the starter and unnamed
    /// sources.
    /// </summary>
    EnvironmentVariable,
    CommandLine,

    /// Set by a configuration source we could not name.
    OtherSource,

    /// Nothing was overridden, but Pulse had no settings file loaded at all.
    SettingsFileNotLoaded,
}

/// <summary>
/// Outcome of applying client settings; no member is described beyond its name.
/// </summary>
public enum PulseClientApplyOutcome
{
    Applied,
    Refused,
    NotAllowed,
}
