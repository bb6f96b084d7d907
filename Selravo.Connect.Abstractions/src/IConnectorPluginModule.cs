using System;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.Abstractions
{
    /// <summary>
    /// A connector plugin instance. Atlas connects datasource bindings to one of these
    /// and delegates <c>GetRange</c> + <c>Subscribe</c> to its <see cref="Datasource"/> directly
    /// (no broker pub/sub).
    /// </summary>
    public interface IConnectorPlugin : IPluginInstance, IAsyncDisposable
    {
        string Id { get; }

        IDatasource Datasource { get; }

        /// <summary>
        /// Fires after the descriptor set changed (topology+schema signal changed). Atlas
        /// invalidates stale datasource caches on receipt.
        /// </summary>
        event Action<IConnectorPlugin> DescriptorsChanged;
    }

    /// <summary>
    /// The module entry point.
    /// </summary>
    public interface IConnectorPluginModule : IPluginModule
    {
        /// <summary>
        /// Called once per plugin instance with its own context.
        /// </summary>
        IConnectorPlugin Create(IConnectorPluginContext context);
    }
}
