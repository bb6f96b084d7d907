namespace Selravo.Core.Agent.Abstractions;

/// <summary>Assembles the context text given to an agent.</summary>
public interface IContextAssembler
{
    /// <summary>Builds the context for the given parameters.</summary>
    Task<string> AssembleContextAsync(IDictionary<string, string> parameters, CancellationToken ct = default);
}
