namespace Selravo.Core.Agent.Providers;

/// <summary>
/// One model as Pulse serves it, deserialized verbatim from
/// <c>GET {PulseEndpoint}/api/gage/catalog</c> (<c>Documentation/model-catalog.md</c>
/// § 4) and handed to Gage's construction through the caller's <c>modelFactory</c>
/// — Vault's stable seam, so Gage changes don't ripple (ADR-0034).
/// </summary>
/// <param name="Wire">JSON tag <c>wire</c>: <c>"anthropic"</c> or <c>"openai"</c>. This is the dialect the bytes actually take over, not the serving provider — <c>provider-api</c> decouples the two.</param>
public sealed record GageCatalogModel(
    string Handle,
    string DisplayName,
    GageWire Wire
);
