using System.Linq.Expressions;
using System.Numerics;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.QueryEngine
{
    /// <summary>
    /// Provides function delegates for Cypher operations like CONCAT, COALESCE, etc.
    /// </summary>
    public interface IFunctionRegistry
    {
        /// <summary>
        /// Attempts to get a delegate for the specified Cypher function.
        /// </summary>
        /// <param name="functionUri">The function URI (e.g., CypherFunctions.CypherNamespaceUri + "concat")</param>
        /// <returns>Compiled function delegate or null if function not found</returns>
        Func<Dictionary<string, object?>, object?>? TryGetDelegate(string functionUri);

        /// <summary>
        /// Gets all registered function URIs.
        /// </summary>
        IEnumerable<string> RegisteredUris { get; }
    }
}
