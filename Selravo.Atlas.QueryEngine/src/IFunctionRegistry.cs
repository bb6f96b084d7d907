using System.Runtime.Loader;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.QueryEngine;

/// <summary>
/// A compile error for one calculated function, with its diagnostics.
/// </summary>
public record FunctionCompilationError(string FunctionUri, IReadOnlyList<string> Diagnostics);

/// <summary>
/// A compile error for one compound type, with its diagnostics.
/// Reported alongside <see cref="FunctionCompilationError"/>.
/// </summary>
public record CompoundCompilationError(string CompoundUri, IReadOnlyList<string> Diagnostics);

/// <summary>
/// Holds compiled function delegates and their error lists. The dictionaries are not synchronised.
/// </summary>
public sealed class FunctionRegistry : IFunctionRegistry, IDisposable
{
    private readonly Dictionary<string, Func<Dictionary<string, object?>, object?>> _delegates = new();
    private readonly List<CompoundTypeDescriptor> _boundCompounds = new();
    private AssemblyLoadContext? _loadContext;

    public IEnumerable<string> RegisteredUris => _delegates.Keys;

    /// <summary>
    /// Assigns the AssemblyLoadContext that owns the compiled function delegates.
    /// It is unloaded on Dispose.
    /// </summary>
    public void SetLoadContext(AssemblyLoadContext context) => _loadContext = context;

    /// <summary>
    /// Registering an existing URI replaces its delegate.
    /// </summary>
    public void Register(string functionUri, Func<Dictionary<string, object?>, object?> @delegate)
        => _delegates[functionUri] = @delegate;

    /// <summary>
    /// Returns null for an unknown URI.
    /// </summary>
    public Func<Dictionary<string, object?>, object?>? TryGetDelegate(string functionUri)
        => _delegates.GetValueOrDefault(functionUri);

    // ── Compile-error state ───────────────────────────────────────────────

    private IReadOnlyList<FunctionCompilationError> _compilationErrors =
        Array.Empty<FunctionCompilationError>();

    /// <summary>
    /// Replaces the error list. Pass an empty array to clear all errors.
    /// </summary>
    public void SetCompilationErrors(IReadOnlyList<FunctionCompilationError> errors)
        => _compilationErrors = errors;

    /// <summary>
    /// Returns the current list of functions that failed to compile.
    /// </summary>
    public IReadOnlyList<FunctionCompilationError> GetCompilationErrors()
        => _compilationErrors;

    // ── Compound-compile error state ──────────────────────────────────────

    private IReadOnlyList<CompoundCompilationError> _compoundErrors =
        Array.Empty<CompoundCompilationError>();

    /// <summary>
    /// Replaces the compound-error list. Pass an empty array to clear all errors.
    /// </summary>
    public void SetCompoundCompilationErrors(IReadOnlyList<CompoundCompilationError> errors)
        => _compoundErrors = errors;

    /// <summary>
    /// Returns the current list of compounds that failed to compile.
    /// </summary>
    public IReadOnlyList<CompoundCompilationError> GetCompoundCompilationErrors()
        => _compoundErrors;

    /// <summary>
    /// Tracks a bound <see cref="CompoundTypeDescriptor"/> so Dispose can release its
    /// generated references. Adding the same descriptor twice adds a duplicate entry.
    /// </summary>
    public void TrackBoundCompound(CompoundTypeDescriptor descriptor)
        => _boundCompounds.Add(descriptor);

    /// <summary>
    /// Order matters here. Delegates and descriptor bindings are dropped before Unload, because any
    /// remaining reference into the generated code keeps the load context alive.
    /// </summary>
    public void Dispose()
    {
        _delegates.Clear();
        // Release descriptor references to generated code so the load context
        // can be collected.
        foreach (var d in _boundCompounds)
            d.UnbindGenerated();
        _boundCompounds.Clear();
        // A null context (never set, or already disposed) is skipped, so calling Dispose twice
        // does not fail.
        _loadContext?.Unload();
        _loadContext = null;
    }
}
