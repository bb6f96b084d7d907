namespace Selravo.Core.Agent.Abstractions;

/// <summary>
/// The answer of <see cref="IAgentModelCatalog.ValidateForCreate"/>: valid, or invalid with the
/// reason to show the author.
/// </summary>
/// <param name="IsValid">Whether the model may be used.</param>
/// <param name="Error">Why it may not; <see langword="null"/> when valid.</param>
public sealed record AgentModelValidation(bool IsValid, string? Error)
{
    /// <summary>The shared valid answer.</summary>
    public static AgentModelValidation Valid { get; } = new(true, null);

    /// <summary>An invalid answer naming <paramref name="error"/>.</summary>
    public static AgentModelValidation Invalid(string error) => new(false, error);
}
