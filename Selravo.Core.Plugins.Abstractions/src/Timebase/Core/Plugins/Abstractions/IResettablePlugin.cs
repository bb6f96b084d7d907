using System.Collections.Generic;

namespace Selravo.Core.Plugins.Abstractions;

/// <summary>
/// A plugin module whose instances' settings can be reset to one of the examples it ships.
///
/// <para>A plugin signals that it supports resetting simply by implementing this
/// interface. A plugin with no examples need not implement it.</para>
/// </summary>
public interface IResettablePlugin<TContext> where TContext : IPluginContext
{
    /// <summary>The examples, the first being the default a reset without a name applies.</summary>
    IReadOnlyList<PluginSettingsExample> Examples { get; }
}
