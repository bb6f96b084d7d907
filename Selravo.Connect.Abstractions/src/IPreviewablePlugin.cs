using System.Threading;
using System.Threading.Tasks;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.Abstractions
{
    /// <summary>
    /// Optional capability for connector plugins: produce a configuration preview
    /// for an editor UI without persistence, binding side effects, or external mutation.
    /// </summary>
    public interface IPreviewablePlugin<TContext> where TContext : IPluginContext
    {
        /// <summary>
        /// bindingPath names the candidate settings to preview. Bind failures are reported through
        /// ConnectorPreviewResult.WillNotBind.
        /// </summary>
        Task<ConnectorPreviewResult> PreviewAsync(
            TContext context, string bindingPath, CancellationToken cancellationToken);
    }
}
