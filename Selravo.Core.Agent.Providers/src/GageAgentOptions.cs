namespace Selravo.Core.Agent.Providers;

/// <summary>
/// Bridges Vault to Pulse Gage per ADR-0026 / ADR-0027 when <see cref="Enabled"/>:
/// the value is a role name and the handle comes from Pulse's control plane at
/// startup, pinned in-process for the run. When off (the default) a local
/// <see cref="AgentModelConfig"/> entry takes the value as a fully-resolved
/// handle — the workstation/dev path ADR-0027 keeps as a first-class mode.
/// With no local config either, the role name itself goes to Pulse as a
/// literal, for deployments that don't set the toggle but have a control
/// plane.
///
/// Maps to the <c>Gage</c> section in both <c>appsettings.json</c> and
/// <c>pulse.toml</c> — the same names in each. appsettings.json carries only
/// the switch; pulse.toml carries the per-host <see cref="Agents"/> reference
/// book (role → provider-api-id) and everything else, so model facts never
/// sit in Vault's own config.
///
/// In either mode the model's own request settings (GenerationSettings),
/// PromptCachingEnabled, and ThinkingEnabled now come from Pulse per ADR-0029 —
/// the pinned catalog entry — not from vault.toml; <c>AgentModelConfig</c>
/// still overrides them locally as before.
/// </summary>
public sealed class GageAgentOptions
{
    /// <summary>
    /// Off by default, which selects the local-config path described above.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Provider-controlled reasoning/extended-thinking. Honored only when the
    /// model's catalog entry advertises thinking capability; ignored otherwise.
    /// Unset means defer to the catalog entry's own default.
    /// </summary>
    public bool? ThinkingEnabled { get; set; }

    /// <summary>
    /// Used only alongside ThinkingEnabled; null leaves the budget to the catalog entry.
    /// </summary>
    public int? ThinkingBudgetTokens { get; set; }

    /// <summary>
    /// Prompt-cache the leading system-prompt blocks when the model supports
    /// it (Anthropic only today). Unset means defer to the catalog entry's
    /// own default.
    /// </summary>
    public bool? PromptCachingEnabled { get; set; }

    /// <summary>
    /// Host-local activation map (ADR-0027): hostname (case-insensitive) to
    /// the provider-api-id this host binds all roles to. The host's own
    /// hostname is used as written — no normalization. In <c>pulse.toml</c>
    /// this is the <c>[Gage.Agents]</c> table.
    /// </summary>
    public Dictionary<string, string> Agents { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
}
