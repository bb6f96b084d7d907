namespace Selravo.Atlas.Infrastructure.Sessions;

/// <summary>Options for draft sessions.</summary>
public sealed class DraftSessionOptions
{
    /// <summary>Directory holding the draft-session sidecar file.</summary>
    public string DataDirectory { get; set; } = string.Empty;

    /// <summary>Whether writes are routed through per-user draft sessions.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>How long a session may stay unused before <c>CollectIdleAsync</c> discards it.</summary>
    public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromDays(14);
}
