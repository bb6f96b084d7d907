namespace Selravo.Core.Agent.Abstractions;

/// <summary>
/// One condition a readiness probe checked.
/// </summary>
/// <param name="Title">Short name of the condition.</param>
/// <param name="Detail">What was found, or what to do to satisfy the condition.</param>
/// <param name="Satisfied">Whether the condition is met.</param>
public sealed record AgentSetupStep(string Title, string Detail, bool Satisfied);

/// <summary>
/// Whether an agent can do work right now, and — when it cannot — which concrete steps would make
/// it able to. Provider-neutral: a managed host reports credential readiness, while Ollama reports
/// the reachability of its local endpoint and the presence of the selected model.
/// </summary>
/// <param name="Ready">
/// <see langword="true"/> only when <see cref="Steps"/> records no unmet condition. A probe that
/// could not complete its evaluation marks its step <c>Satisfied: false</c> and says so in
/// <c>Detail</c>; it does not throw, so this is still a complete picture.
/// </param>
/// <param name="Summary">
/// A single sentence describing the overall state and, when not <see cref="Ready"/>, the next
/// concrete step to fix it. Never a generic "configure your agent".
/// </param>
/// <param name="Steps">What was checked, in order, individually satisfied or not.</param>
public sealed record AgentReadiness(bool Ready, string? Summary, IReadOnlyList<AgentSetupStep> Steps)
{
    /// <summary>
    /// The unambiguous ready state, shared so a probe that has no condition to check never
    /// allocates its own copy.
    /// </summary>
    public static AgentReadiness Configured { get; } = new(Ready: true, Summary: null, Steps: []);
}

/// <summary>
/// The default <see cref="IAgentReadinessProbe"/>: no credentials, therefore no failure.
/// </summary>
/// <remarks>
/// This is a named implementation of the abstraction, not a null stand-in.
/// <see cref="CheckAsync"/> always reports <see cref="AgentReadiness.Configured"/>.
/// </remarks>
public sealed class OptimisticAgentReadinessProbe : IAgentReadinessProbe
{
    /// <inheritdoc />
    public ValueTask<AgentReadiness> CheckAsync(CancellationToken ct = default)
        => ValueTask.FromResult(AgentReadiness.Configured);
}
