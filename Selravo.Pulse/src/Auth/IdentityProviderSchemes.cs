namespace Selravo.Pulse.Auth;

/// <summary>The external identity-provider schemes registered from configuration.</summary>
public sealed record IdentityProviderSchemes(IReadOnlyList<string> Names);
