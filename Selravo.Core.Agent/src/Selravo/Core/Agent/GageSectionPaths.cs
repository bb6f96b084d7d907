namespace Selravo.Core.Agent;

/// <summary>
/// Describes where Gage configuration sections live in <c>IConfiguration</c> for the three
/// hosting shapes the library supports. Hosts pass the relevant value to
/// <c>AddSelravoAgent(GageSectionPaths? sections)</c>.
/// </summary>
/// <example>
/// <code>
/// services.AddSelravoAgent(GageSectionPaths.UnderPulse);
/// services.AddSelravoAgent(GageSectionPaths.AgentRoot);
/// services.AddSelravoAgent(GageSectionPaths.PulseRoot);
/// </code>
/// </example>
/// <param name="Root">Configuration root under which Guardrails, Dictation, and Resilience nest, e.g. <c>"Gage"</c>, <c>"Pulse:Gage"</c>, <c>"Agent"</c>.</param>
public sealed record GageSectionPaths(string Root)
{
    /// <summary>Standalone Gage as its own host: <c>Gage:Guardrails</c>, <c>Gage:Dictation</c>, <c>Gage:Resilience</c>.</summary>
    public static readonly GageSectionPaths PulseRoot = new("Gage");

    /// <summary>Gage as one host among several: <c>Agent:Guardrails</c>, <c>Agent:Dictation</c>, <c>Agent:Resilience</c>.</summary>
    public static readonly GageSectionPaths AgentRoot = new("Agent");

    /// <summary>Pulse hosting Gage: <c>Pulse:Gage:Guardrails</c>, <c>Pulse:Gage:Dictation</c>, <c>Pulse:Gage:Resilience</c>.</summary>
    public static readonly GageSectionPaths UnderPulse = new("Pulse:Gage");

    /// <summary>Path to the Guardrails section (e.g. <c>"Pulse:Gage:Guardrails"</c>).</summary>
    public string Guardrails => $"{Root}:Guardrails";

    /// <summary>Path to the Dictation section (e.g. <c>"Pulse:Gage:Dictation"</c>).</summary>
    public string Dictation => $"{Root}:Dictation";

    /// <summary>Path to the Resilience section (e.g. <c>"Pulse:Gage:Resilience"</c>).</summary>
    public string Resilience => $"{Root}:Resilience";
}
