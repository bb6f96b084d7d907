namespace Selravo.Core.Agent.Abstractions;

/// <summary>
/// The <see cref="IAgentModelCatalog"/> of a host that was not built for a known, managed model
/// set — each connection discovers its models at runtime (the Ollama connection), so there is no
/// fixed catalog to report.
/// </summary>
/// <remarks>
/// This is a named implementation of the abstraction, not a null stand-in. An unmanaged host
/// reports <see cref="IsManaged"/> as <see langword="false"/> and an empty
/// <see cref="Models"/> set; it never fabricates a default model. Because
/// <c>ValidateForCreate</c> always returns <see cref="AgentModelValidation.Valid"/>, no caller
/// ever needs a special case for "there is no catalog".
/// </remarks>
public sealed class UnmanagedAgentModelCatalog : IAgentModelCatalog
{
    /// <inheritdoc />
    public bool IsManaged => false;

    /// <inheritdoc />
    public IReadOnlyList<AgentModelOption> Models { get; } = [];

    /// <inheritdoc />
    public string? DefaultHandle => null;

    /// <inheritdoc />
    public AgentModelValidation ValidateForCreate(string model) => AgentModelValidation.Valid;
}
