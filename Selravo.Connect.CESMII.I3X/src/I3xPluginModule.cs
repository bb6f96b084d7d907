using Microsoft.Extensions.Logging;
using Selravo.Connect.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.CESMII.I3X
{
    /// <summary>
    /// CESMII I3X connector module. Implements only the slim contracts: bind (<see cref="Create"/>),
    /// test the chosen settings (<see cref="TestAsync"/>), and describe itself. Code-declared
    /// settings live on <see cref="I3xOptions"/>, a plain <see cref="IConnectorSettings"/>.
    /// </summary>
    public sealed class I3xPluginModule : IConnectorPluginModule, ITestablePlugin<IConnectorPluginContext>
    {
        /// <summary>Stable type key.</summary>
        public string TypeName => "CESMII.I3X";
        /// <summary>Display label.</summary>
        public string DisplayName => "i3X";
        /// <summary>Description shown in the connector list/wizard.</summary>
        public string Description =>
            "Reads an i3X v1.0 server (REST + Server-Sent Events) and republishes its " +
            "objects to Atlas - historical values via /objects/history and realtime updates " +
            "via the /subscriptions/stream channel.";

        /// <summary>Connector category.</summary>
        public string Category => "Interop";

        /// <inheritdoc />
        public Task<PluginTestResult> TestAsync(IConnectorPluginContext context, CancellationToken cancellationToken)
            => PluginProbe.BindAndRunAsync(() => CreateInstance(context), (probe, ct) => probe.TestAsync(ct), cancellationToken);

        /// <inheritdoc />
        public IConnectorPlugin Create(IConnectorPluginContext context)
            => CreateInstance(context);

        /// <summary>
        /// Used by both Create and TestAsync, so a connection test exercises the same bind, logger
        /// and client wiring that a live instance gets.
        /// </summary>
        private static I3xInstance CreateInstance(IConnectorPluginContext context)
        {
            // Settings are bound before the client is built, because the client takes BaseUrl and
            // Auth from them.
            var options = PluginSettings.BindSettings<I3xOptions>(context.Section);
            var logger = context.LoggerFactory.CreateLogger<I3xInstance>();
            // BaseUrl goes to the client as configured, so the version path must already be in the
            // URL.
            II3xClient client = new I3xHttpClient(options.BaseUrl, options.Auth, logger);
            // The instance and the client share one logger, so client and instance messages appear
            // under the I3xInstance category.
            return new I3xInstance(context, options, client, logger);
        }
    }
}
