namespace Selravo.Pulse.App;

/// <summary>
/// Pulse-local wiring for the shared Status onboarding panel: which Pulse client id the loopback
/// row shows, and, per consumer, where that consumer's own <c>settings.config</c>
/// <c>&lt;Auth&gt; ClientId=""</c> is written.
/// </summary>
public static class PulseOnboardingTargets
{
    /// <summary>
    /// The well-known client id Pulse uses for its own loopback identity. It has no entry in the
    /// components with an <c>&lt;Auth&gt;</c> section, so its row has no configure target.
    /// </summary>
    public const string LoopbackClientId = "Pulse";

    /// <summary>
    /// The consumer settings file the panel writes <c>ClientId</c> into.
    /// </summary>
    public const string SettingsFile = "settings.config";

    /// <summary>
    /// The element between the file's root and <c>&lt;Auth ClientId=""&gt;</c>.
    /// </summary>
    public const string ParentKey = "Pulse";

    /// <summary>
    /// The consumer settings file's credentials section name.
    /// </summary>
    public const string SectionKey = "Auth";

    /// <summary>
    /// The configure target for <paramref name="clientId"/>, or <c>null</c> when this row cannot be
    /// written to a consumer settings file.
    /// </summary>
    /// <param name="clientId">The Pulse client id whose settings file to write.</param>
    /// <returns>The configure target for <paramref name="clientId"/>.</returns>
    public static ClientConfigTarget? For(string clientId) =>
        ComponentsWithAuthSection.Contains(clientId)
            ? new ClientConfigTarget(clientId, SettingsFile, ParentKey, SectionKey, true)
            : null;

    /// <summary>
    /// True for the well-known loopback Pulse identity itself.
    /// </summary>
    public static bool IsLoopback(string clientId) =>
        string.Equals(clientId, LoopbackClientId, StringComparison.Ordinal);

    /// <summary>
    /// The seeded consumers, in their display order; see <see cref="OrderOf"/>.
    /// </summary>
    public static readonly IReadOnlyList<string> SeededClientIds =
    [
        "Historian",
        "Collector",
        "Atlas",
        "Connect",
        "Explorer",
        "Bridge",
        LoopbackClientId,
    ];

    /// <summary>
    /// Sort key for seeded-first ordering: seeded names sort ahead of strangers, in seed order.
    /// </summary>
    public static int OrderOf(string clientId) =>
        SeededOrder.TryGetValue(clientId, out var index) ? index : SeededClientIds.Count;

    /// <summary>True when <paramref name="clientId"/> is one of <see cref="SeededClientIds"/>.</summary>
    public static bool IsSeeded(string clientId) => SeededOrder.ContainsKey(clientId);

    /// <summary>
    /// Every seeded consumer except the loopback id. For therefore returns null for "Pulse", and
    /// the loopback row gets no configure target. Adding a consumer to SeededClientIds without
    /// adding it here leaves that row seeded but with no target. Matching is ordinal, so
    /// "historian" matches neither set.
    /// </summary>
    private static readonly HashSet<string> ComponentsWithAuthSection = new(StringComparer.Ordinal)
    {
        "Historian",
        "Collector",
        "Atlas",
        "Connect",
        "Explorer",
        "Bridge",
    };

    // Built once from SeededClientIds rather than re-derived per lookup.
    private static readonly Dictionary<string, int> SeededOrder = SeededClientIds
        .Select((id, index) => (id, index))
        .ToDictionary(pair => pair.id, pair => pair.index, StringComparer.Ordinal);
}
