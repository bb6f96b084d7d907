using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Abstractions;

/// <summary>A source of context fragments.</summary>
public interface IContextProvider
{
    /// <summary>Returns the fragments this provider contributes for the given parameters.</summary>
    Task<IEnumerable<ContextFragment>> GetContextAsync(IDictionary<string, string> parameters, CancellationToken ct = default);
}
