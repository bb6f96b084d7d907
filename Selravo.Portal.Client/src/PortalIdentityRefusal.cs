namespace Selravo.Portal.Client;

/// <summary>The Portal's most recent refusal of this instance's identity.</summary>
/// <param name="Reason">Why the Portal refused the identity.</param>
/// <param name="SinceUtc">When the refusal arrived, on this host's clock.</param>
public sealed record PortalIdentityRefusal(
    string Reason,
    DateTime SinceUtc);
