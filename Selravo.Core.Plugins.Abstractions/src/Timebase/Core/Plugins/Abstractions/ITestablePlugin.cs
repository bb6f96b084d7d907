using System.Threading;
using System.Threading.Tasks;

namespace Selravo.Core.Plugins.Abstractions;

/// <summary>
/// Exercise a configuration *before* it is saved, and answer with what went
/// wrong rather than what went right.
///
/// <para>A plugin signals that it supports testing simply by implementing this
/// interface. A plugin with nothing to dry-run need not implement it.</para>
///
/// <para><b>Context type.</b> The candidate context flows through
/// <c>context</c> rather than being captured at construction time, because on
/// edit the plugin already holds the *saved* context and must exercise the
/// candidate one.</para>
/// </summary>
public interface ITestablePlugin<TContext> where TContext : IPluginContext
{
    /// <summary>
    /// Exercise <paramref name="context"/>'s settings without starting anything
    /// or committing anything.
    ///
    /// <para>Implementations should start nothing, subscribe to nothing, and
    /// modify no shared state.</para>
    ///
    /// <para><b>Failure modes.</b> Values that bind but contradict each other
    /// come back through this result rather than as a thrown exception, so the
    /// editor can say what was <i>wrong</i> rather than that something
    /// <i>failed</i>.</para>
    /// </summary>
    /// <param name="context">The values to exercise — the form's current ones.</param>
    /// <param name="cancellationToken">Cancelled when the admin navigates away.</param>
    Task<PluginTestResult> TestAsync(TContext context, CancellationToken cancellationToken);
}
