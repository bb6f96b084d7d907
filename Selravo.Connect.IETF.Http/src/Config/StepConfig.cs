namespace Selravo.Connect.IETF.Http.Config;

/// <summary>
/// A named step is a pre-flight request whose extracted values are cached and
/// re-used. Steps are referenced in endpoint request templates via the token
/// syntax [steps.{name}.{path}].
/// </summary>
internal sealed class StepConfig
{
    /// <summary>Step name — required.</summary>
    public string? Name { get; set; }
    /// <summary>HTTP method — required.</summary>
    public string? Method { get; set; }
    /// <summary>Relative path appended to the connector Base URL — required.</summary>
    public string? Path { get; set; }
    public Dictionary<string, string>? Headers { get; set; }
    public Dictionary<string, string>? Body { get; set; }
    public string? ContentType { get; set; }

    /// <summary>Maps cache name → JSONPath expression evaluated against the response body.</summary>
    public Dictionary<string, string> Extract { get; set; } = [];

    /// <summary>
    /// Names of steps this one depends on.
    /// </summary>
    public List<string>? DependsOn { get; set; }

    /// <summary>
    /// How long this step's extracted values are cached before the step is
    /// re-executed. Overrides Subscription.PollInterval for this step.
    /// </summary>
    public TimeSpan? RefreshInterval { get; set; }

    /// <summary>
    /// Optional refresh triggers for this step (e.g. RefreshOn: ["issued_at","expires_in"]);
    /// absent = time-based only.
    /// </summary>
    public List<string>? RefreshOn { get; set; }
}
