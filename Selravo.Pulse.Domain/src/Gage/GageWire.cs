namespace Selravo.Pulse.Domain.Gage;

/// <summary>Which upstream wire protocol a caller speaks. Decides the client-facing path and model resolution.</summary>
public enum GageWire
{
    /// <summary>
    /// Any value other than Anthropic, including an undefined cast, falls through to the
    /// chat-completions path in CanonicalPath.
    /// </summary>
    Anthropic,
    OpenAI,
}

public static class GageWireExtensions
{
    /// <summary>The path a caller must request against Pulse for this wire.</summary>
    public static string CanonicalPath( this GageWire wire ) => wire switch
    {
        GageWire.Anthropic => "/v1/messages",
        _ => "/v1/chat/completions",
    };
}
