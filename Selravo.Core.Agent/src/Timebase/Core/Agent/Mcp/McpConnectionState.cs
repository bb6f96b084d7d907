namespace Selravo.Core.Agent.Mcp;

/// <summary>
/// Observable per-server connection state (T-221). Deliberately finer than "did the last connect
/// succeed": a server whose connect hasn't been ATTEMPTED yet is distinct from one that HAD a client and
/// lost it (<see cref="Reconnecting"/>) and from one whose connect already exhausted
/// (<see cref="Unavailable"/>) — the WebUI surfaces the latter, and conflating them would show a phantom
/// "unavailable" tile for a perfectly reachable server a moment before its lazy first connect.
/// </summary>
public enum McpConnectionState
{
    /// <summary>Not attempted this process yet, or had a client and lost it with retry not yet exhausted.</summary>
    Reconnecting,

    /// <summary>Holding a live client; its tools are discoverable this turn.</summary>
    Connected,

    /// <summary>A connect attempt already exhausted its retry budget — nothing to hold, nothing worth surfacing.</summary>
    Unavailable,
}
