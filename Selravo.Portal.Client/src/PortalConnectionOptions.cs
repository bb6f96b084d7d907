/*
 * Settings that PortalConnectionHostedService reads when it starts: which component and instance
 * to announce, what version to report, and whether and how often to send the identity heartbeat.
 */
namespace Selravo.Portal.Client;

/// <summary>Everything a <see cref="PortalConnectionHostedService"/> needs to announce an instance to the Portal.</summary>
public sealed class PortalConnectionOptions
{
    public string Component { get; set; } = "";

    /// <summary>
    /// Called once in StartAsync with the service provider; the default yields an empty instance
    /// id.
    /// </summary>
    public Func<IServiceProvider, string> InstanceIdProvider { get; set; } = _ => "";

    public string Version { get; set; } = "";

    public bool EmitIdentityHeartbeat { get; set; }

    /// <summary>
    /// Longest wait between heartbeats; a signalled announce trigger ends the wait early.
    /// </summary>
    public TimeSpan IdentityHeartbeatCadence { get; set; } = TimeSpan.FromDays(1);

    public Func<CancellationToken, Task<string>>? AccessTokenProvider { get; set; }

    public Func<CancellationToken, Task<string>>? IdentityTokenProvider { get; set; }
}
