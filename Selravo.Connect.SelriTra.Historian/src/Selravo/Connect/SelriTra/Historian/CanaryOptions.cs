using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Logging;
using Selravo.Connect.Abstractions;
using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Enums;

namespace Selravo.Connect.SelriTra.Historian;

/// <summary>
/// Static plugin-instance configuration for a Canary Historian bridge. Bound from
/// <c>Connect:Instances:{id}:Settings</c>. Validated eagerly at the settings-bind step so
/// a missing host or an unrecognised endpoint surfaces before the plugin spins up its worker.
/// </summary>
/// <remarks>
/// Carries no <c>using Selravo.Core.Plugins.Abstractions;</c> — the abstraction attributes the
/// settings object picks up all live in UI.Abstractions / System.ComponentModel.DataAnnotations.
/// The <c>IPluginModule</c>-inheriting module class lives in <c>CanaryPluginModule.cs</c> and
/// carries that direct <c>using</c>.
/// </remarks>
public sealed class CanaryOptions : IConnectorSettings
{
    [Group("Connection", Order = 0, Label = "Connection")]
    [Display(GroupName = "Connection", Name = "Host", Order = 1,
        Description = "Hostname or IP address of the Canary server.",
        Prompt = "e.g. axiom.plant.local")]
    [Required]
    public string Host { get; set; } = "";

    [Display(GroupName = "Connection", Name = "Port", Order = 2,
        Description = "gRPC port the Canary Views service listens on.")]
    [PropertyFieldType(PropertyFieldType.Integer)]
    [Range(1, 65535)]
    [DefaultValue(55321u)]
    public uint Port { get; set; } = 55321;

    [Display(GroupName = "Connection", Name = "Use TLS", Order = 3,
        Description = "Connect to the Canary gRPC endpoint over TLS.")]
    [DefaultValue(true)]
    public bool UseTls { get; set; } = true;

    [Display(GroupName = "Connection", Name = "Client name", Order = 4,
        Description = "Identifier this connector presents to Canary (shown in its client list).")]
    [DefaultValue("Selravo.Connect.Canary")]
    public string ClientName { get; set; } = "Selravo.Connect.Canary";

    [Group("Authentication", Order = 1, Label = "Authentication")]
    [Display(GroupName = "Authentication", Name = "Authentication", Order = 1,
        Description = "When enabled, attach the identity token to Canary requests. When disabled, connect anonymously.")]
    public CanaryAuthOptions Auth { get; set; } = new();

    [Group("Behaviour", Order = 2, Label = "Behaviour")]
    [Display(GroupName = "Behaviour", Name = "Default lookback", Order = 1,
        Description = "History window for a GetRange with no explicit time bound in its pushdown.")]
    [Range(typeof(TimeSpan), "00:00:01", "365.00:00:00",
        ErrorMessage = "Default lookback must be positive (at most 365 days).")]
    [DefaultValue(typeof(TimeSpan), "01:00:00")]
    public TimeSpan DefaultLookback { get; set; } = TimeSpan.FromHours(1);

    /// <summary>
    /// Carries no Range attribute and is not touched by ClampInPlace, so a zero or negative value
    /// reaches the caller unchanged.
    /// </summary>
    [Display(GroupName = "Behaviour", Name = "Data call timeout", Order = 4,
        Description = "Bounded per-call deadline for the raw-history read and the browse / tag-metadata calls (GetRawData, Browse, BrowseTags, GetTagInfo), so a non-responding but connected server fails the call cleanly instead of hanging. Distinct from the connection-id session deadline.")]
    [DefaultValue(typeof(TimeSpan), "00:02:00")]
    public TimeSpan DataCallTimeout { get; set; } = TimeSpan.FromMinutes(2);

    [Display(GroupName = "Behaviour", Name = "Heartbeat interval", Order = 2,
        Description = "Cadence at which a quiet subscription emits a watermark so downstream calc advances.")]
    [Range(typeof(TimeSpan), "00:00:00.001", "01:00:00",
        ErrorMessage = "Heartbeat interval must be positive (at most 1 hour).")]
    [DefaultValue(typeof(TimeSpan), "00:00:05")]
    public TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromSeconds(5);

    [Display(GroupName = "Behaviour", Name = "Allowed latency", Order = 3,
        Description = "Late-arrival tolerance; the heartbeat watermark is T = now - AllowedLatency. Also carried on the Active ack.")]
    [Range(typeof(TimeSpan), "00:00:00", "01:00:00",
        ErrorMessage = "Allowed latency must be non-negative (at most 1 hour).")]
    [DefaultValue(typeof(TimeSpan), "00:00:05")]
    public TimeSpan AllowedLatency { get; set; } = TimeSpan.FromSeconds(5);

    [Group("Topics", Order = 3, Label = "Topics")]
    [Display(GroupName = "Topics", Name = "Topics", Order = 1,
        Description = "Published topics keyed by operator-chosen name. Each becomes a catalog binding path '{InstanceId}/{Topic}' plus a per-tag template for its node path.")]
    public IReadOnlyDictionary<string, CanaryTopicOptions> Topics { get; set; }
        = System.Collections.ObjectModel.ReadOnlyDictionary<string, CanaryTopicOptions>.Empty;
}

/// <summary>
/// Authentication settings for a Canary Historian bridge: a master Enabled toggle that gates
/// the identity token field with <see cref="DisplayWhenAttribute"/>. A blank token while
/// <see cref="Enabled"/> is set keeps the stored secret; <see cref="IdentityToken"/> carries the
/// <see cref="DataType.Password"/> annotation.
/// </summary>
public sealed class CanaryAuthOptions
{
    [Display(Name = "Enabled", Order = 1,
        Description = "Attach an identity token to Canary requests. Off = anonymous.")]
    [AlwaysEnabled]
    // Not [Required]: an unticked box posts no target field.
    public bool Enabled { get; set; }

    [Display(Name = "Identity token", Order = 2,
        Description = "Canary identity API token. Leave blank to keep the stored secret.")]
    [DataType(DataType.Password)]
    [DisplayWhen(nameof(Enabled), Condition.EqualTo, true)]
    // Deliberately NOT [Required]: a blank value keeps the stored secret.
    public string? IdentityToken { get; set; }
}

/// <summary>
/// A Canary topic entry: bind to a Canary browse node path and (optionally) recurse
/// into sub-nodes. Each entry registers one binding path against the catalog; the
/// operator names them via the dictionary key in the parent <see cref="CanaryOptions.Topics"/>
/// (e.g. <c>{ "history", { nodePath: "root", ... } }</c>).
/// </summary>
public sealed class CanaryTopicOptions
{
    [Display(Name = "Node path", Order = 1,
        Description = "Canary browse node path this topic reads from.",
        Prompt = "e.g. PlantA.Temperatures")]
    [Required]
    public string NodePath { get; set; } = string.Empty;

    [Display(Name = "Include sub-nodes", Order = 2,
        Description = "Browse tags recursively under the node path.")]
    [DefaultValue(true)]
    public bool IncludeSubNodes { get; set; } = true;
}

/// <summary>
/// Hot-reload clamping for Canary instance settings. Bad values are corrected in place rather than
/// rejected: a non-positive <see cref="CanaryOptions.HeartbeatInterval"/> or a negative
/// <see cref="CanaryOptions.AllowedLatency"/> / non-positive <see cref="CanaryOptions.DefaultLookback"/>
/// are clamped with a per-key WARN.
/// </summary>
internal static class CanaryOptionsValidation
{
    /// <summary>
    /// A one-millisecond floor matches the lower bound of the HeartbeatInterval range attribute;
    /// zero or negative is what the clamp below rejects.
    /// </summary>
    internal static readonly TimeSpan MinHeartbeatInterval = TimeSpan.FromMilliseconds(1);
    internal static readonly TimeSpan DefaultHeartbeatInterval = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan DefaultAllowedLatency = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan MinDefaultLookback = TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan DefaultDefaultLookback = TimeSpan.FromHours(1);

    /// <summary>
    /// Mutates the passed options rather than returning a copy, so callers see corrected values on
    /// the same instance. A null logger suppresses warnings but the clamp still runs. Each key is
    /// checked independently, so one bad value never blocks correcting another.
    /// </summary>
    public static void ClampInPlace(CanaryOptions opts, ILogger? log = null, string? instanceId = null)
    {
        // Zero counts as bad here, unlike AllowedLatency, because a zero cadence could not space
        // heartbeats apart.
        if (opts.HeartbeatInterval <= TimeSpan.Zero)
        {
            log?.LogWarning(
                "Canary '{Id}': configured HeartbeatInterval {Configured} is not positive; " +
                "clamping to safe default {Default}.",
                instanceId, opts.HeartbeatInterval, DefaultHeartbeatInterval);
            // The replacement is the fixed default, not the minimum, so a misconfigured instance
            // falls back to the five-second cadence the property itself defaults to.
            opts.HeartbeatInterval = DefaultHeartbeatInterval;
        }

        // Zero latency is kept: a watermark of exactly now is valid, and the Range attribute also
        // allows zero.
        if (opts.AllowedLatency < TimeSpan.Zero)
        {
            log?.LogWarning(
                "Canary '{Id}': configured AllowedLatency {Configured} is negative; " +
                "clamping to safe default {Default}.",
                instanceId, opts.AllowedLatency, DefaultAllowedLatency);
            opts.AllowedLatency = DefaultAllowedLatency;
        }

        // A non-positive lookback would make a default window no read can use; clamp it.
        if (opts.DefaultLookback <= TimeSpan.Zero)
        {
            log?.LogWarning(
                "Canary '{Id}': configured DefaultLookback {Configured} is not positive; " +
                "clamping to safe default {Default}.",
                instanceId, opts.DefaultLookback, DefaultDefaultLookback);
            opts.DefaultLookback = DefaultDefaultLookback;
        }
    }
}
