namespace Selravo.Core.Agent.Abstractions;

/// <summary>
/// The models this agent can be asked to run, and whether the host was built for a known,
/// managed catalog at all.
///
/// This abstraction is what keeps every caller provider-neutral. It does not describe any
/// particular provider's models, and no caller — the AOAI <c>/v1/models</c> endpoint, the
/// assistant dialog, an org sample — should ever branch on which backend the host happens to be
/// wired to. There are two kinds of host:
/// <list type="bullet">
/// <item><description>a managed host, whose catalog comes from its launch configuration;</description></item>
/// <item><description>an unmanaged host (for example Ollama), which discovers models at runtime and so has no
/// managed catalog. That is not an error — it is simply reported empty.</description></item>
/// </list>
/// No artificial "default model" is ever fabricated for an unmanaged host.
/// </summary>
public interface IAgentModelCatalog
{
    /// <summary><see langword="true"/> when the host was built for a known, managed catalog.</summary>
    bool IsManaged { get; }

    /// <summary>
    /// The selectable models; empty for an unmanaged host. May carry one entry per connection on
    /// a multi-provider host.
    /// </summary>
    IReadOnlyList<AgentModelOption> Models { get; }

    /// <summary>Handle of the model used when none is requested; <see langword="null"/> for an unmanaged host.</summary>
    string? DefaultHandle { get; }

    /// <summary>
    /// An untyped, non-empty string is not, by itself, a valid model: a managed host says so here,
    /// with a managed-host-specific reason, rather than tripping an opaque error at run time.
    /// </summary>
    /// <param name="model">The model string the host was asked to run with.</param>
    AgentModelValidation ValidateForCreate(string model);
}
