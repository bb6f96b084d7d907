namespace Selravo.Bridge.Licensing;

/// <summary>Usage meters the bridge manager emits. General-instance meters (<see cref="Egress"/>)
/// are rolled over by the license pipeline; per-instance meters (<see cref="EgressPrefix"/>) are
/// consumed by <see cref="EgressGate"/> for metered plugins.</summary>
public static class BridgeUsageMetrics
{
    /// <summary>General Egress meter (all plugins, all instances).</summary>
    public const string Egress = "Egress";
    /// <summary>Per-instance meter prefix: <c>Egress:&lt;instanceId&gt;</c>.</summary>
    public const string EgressPrefix = "Egress:";

    /// <summary>
    /// For instance "brg_x1" this yields "Egress:brg_x1", which stays distinct from the general
    /// "Egress" meter only by the colon.
    /// </summary>
    public static string EgressTo(string instanceId) => EgressPrefix + instanceId;
}
