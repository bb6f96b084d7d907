
namespace Selravo.Pulse.App;

/// <summary>
/// The Status page's onboarding tile: the clients and how many of them have connected.
/// Pure view-model data, no repository types.
/// </summary>
public sealed record OnboardingPanel(
    IReadOnlyList<OnboardingClient> Clients,
    int Connected);

/// <summary>
/// <paramref name="ConfigTarget"/> is how the page writes this client's identity into its own
/// <c>settings.config</c> <c>&lt;Auth&gt; ClientId=""</c>, or <c>null</c> when there is no
/// per-client settings file to write to (the loopback Pulse's own client id, see
/// <see cref="PulseOnboardingTargets.LoopbackClientId"/>, and clients that are not seeded consumers).
/// </summary>
public sealed record OnboardingClient(
    string ClientId,
    bool Seeded,
    DateTime? ConnectedAt,
    ClientConfigTarget? ConfigTarget);
