namespace Selravo.Connect.IETF.Http.Config;

/// <summary>
/// A chain step is an anonymous [prepare|auth] request that runs before the primary request.
/// It may extract values from its response into named context variables.
/// </summary>
internal sealed class ChainStepConfig
{
    /// <summary>
    /// Used as the key under chain.{name}; a later step with the same name replaces the earlier
    /// one's values.
    /// </summary>
    public string Name { get; set; } = "";
    public string Method { get; set; } = "GET";
    /// <summary>Relative path appended to BaseUrl.</summary>
    public string Path { get; set; } = "";
    public Dictionary<string, string> Headers { get; set; } = [];
    /// <summary>JSON body to send. Supports [placeholder] templates.</summary>
    public Dictionary<string, string>? Body { get; set; }
    /// <summary>
    /// Used only when a Body is sent.
    /// </summary>
    public string ContentType { get; set; } = "application/json";
    /// <summary>
    /// Maps name → JSONPath expression evaluated against the response body.
    /// Extracted values are available to later steps of the chain and to the
    /// endpoint via <c>[chain.{stepName}.{key}]</c>.
    /// </summary>
    public Dictionary<string, string> Extract { get; set; } = [];
}
