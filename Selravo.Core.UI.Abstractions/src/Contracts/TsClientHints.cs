namespace Selravo.Core.UI.Contracts;

/// <summary>
/// Endpoint metadata for the generator of the UI's TypeScript client: how the client encodes
/// named route or query parameters (e.g. <c>nodeId</c> → <c>base64url</c>).
/// </summary>
public sealed record TsClientHints(IReadOnlyDictionary<string, string> Encode)
{
    /// <summary>No hints.</summary>
    public static readonly TsClientHints Empty = new(new Dictionary<string, string>());
}
