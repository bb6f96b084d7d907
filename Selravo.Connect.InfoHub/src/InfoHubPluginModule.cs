using System;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Connect.Abstractions;
using Selravo.Connect.InfoHub;
using Selravo.Connect.InfoHub.Client;
using Selravo.Connect.InfoHub.Client.Http;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.InfoHub
{
    /// <summary>
    /// Plugin entry: reads InfoHub via its public v1 REST API and republishes
    /// its Tags into Atlas as a polled, read-only datasource authenticated with
    /// a ServerKey token. Offers <see cref="TestAsync"/> and
    /// <see cref="PreviewAsync"/> probes over
    /// <see cref="PluginProbe"/>.
    /// </summary>
    public sealed class InfoHubPluginModule : IConnectorPluginModule, ITestablePlugin<IConnectorPluginContext>, IPreviewablePlugin<IConnectorPluginContext>
    {
        /// <inheritdoc />
        public string TypeName => "InfoHub";

        /// <inheritdoc />
        public string DisplayName => "InfoHub";

        /// <inheritdoc />
        public string Description => "Reads Flow Software's InfoHub historian/reporting product via its public v1 REST API and republishes its Tags to Atlas - a polled, read-only datasource authenticated with a pre-provisioned ServerKey token.";

        /// <inheritdoc />
        public string Category => "Historian";

        /// <inheritdoc />
        public string? DocsUrl => "https://plugins-docs.example/connector/plugins/infohub";

        /// <inheritdoc />
        public Task<PluginTestResult> TestAsync(IConnectorPluginContext context, CancellationToken cancellationToken)
            => PluginProbe.BindAndRunAsync(() => CreateInstance(context), (probe, ct) => probe.TestAsync(ct), cancellationToken);

        /// <inheritdoc />
        public Task<ConnectorPreviewResult> PreviewAsync(IConnectorPluginContext context, string bindingPath, CancellationToken cancellationToken)
            => PluginProbe.BindAndRunAsync(() => CreateInstance(context), (probe, ct) => probe.PreviewAsync(bindingPath, ct),
                ConnectorPreviewResult.WillNotBind, cancellationToken);

        /// <inheritdoc />
        public IConnectorPlugin Create(IConnectorPluginContext context) => CreateInstance(context);

        private static InfoHubInstance CreateInstance(IConnectorPluginContext context)
        {
            // Settings are bound once per instance; Test, Preview and Create each build a fresh
            // instance and client.
            var opts = PluginSettings.BindSettings<InfoHubOptions>(context.Section);
            var logger = context.LoggerFactory.CreateLogger<InfoHubInstance>();
            var client = BuildClient(opts);
            return new InfoHubInstance(context, opts, client, logger);
        }

        /// <summary>A refused endpoint yields a client whose only outcome is a
        /// fault carrying the refusal reason — constructed directly (no
        /// exception) and never opening a connection.</summary>
        internal static IInfoHubClient BuildClient(InfoHubOptions opts)
        {
            // A non-null refusal means the configured address must not be used; it is checked
            // before any HttpClient points at it.
            var refusal = opts.BaseAddressRefusal();
            if (refusal is not null)
            {
                // The .invalid name can never resolve, and RefusedHandler fails each request
                // before any lookup, so the refused address is never contacted.
                var inert = new Uri("http://refused.invalid");
                return new HttpInfoHubClient(
                    new HttpClient(new RefusedHandler(refusal)) { BaseAddress = inert },
                    new InfoHubClientOptions(inert, opts.ServerKeyToken ?? string.Empty), disposeHttpClient: true);
            }
            // A missing token becomes an empty string so the client options are still built; the
            // token is not validated here.
            var coreOpts = new InfoHubClientOptions(opts.BuildBaseAddress(), opts.ServerKeyToken ?? string.Empty);
            var http = new HttpClient { BaseAddress = coreOpts.BaseAddress };
            // disposeHttpClient: true hands ownership of the HttpClient to HttpInfoHubClient,
            // which disposes it.
            return new HttpInfoHubClient(http, coreOpts, disposeHttpClient: true);
        }

        /// <summary>Fails every request with the refusal reason — never
        /// issues the request.</summary>
        private sealed class RefusedHandler : HttpMessageHandler
        {
            private readonly string _reason;
            public RefusedHandler(string reason) => _reason = reason;

            /// <summary>
            /// The exception carries the refusal text, so callers see why the endpoint was refused
            /// rather than a transport error.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
                => Task.FromException<HttpResponseMessage>(new InvalidOperationException(_reason));
        }
    }
}
