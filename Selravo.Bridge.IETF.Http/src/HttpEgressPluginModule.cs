/*
 * Registers the HTTP egress plugin with the bridge: fixed identity strings, the subscription
 * options type, a connection test and a factory for running instances. TestAsync and Create both
 * bind HttpEgressOptions from the context's settings section through the shared Bind helper. The
 * test builds the connection and HttpClientHandler, and fetches a token only for OAuth2 client
 * credentials. It never calls a subscription's Path, since that request would itself be an egress
 * write. Failures while building the handler or fetching the token come back as Failed results
 * rather than exceptions.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Selravo.Bridge.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.IETF.Http;

/// <summary>
/// <para>
/// Egress: pushes Atlas values to any HTTP endpoint. Nothing subscribes to this - it
/// receives Atlas's own subscription stream and delivers it.
/// </para>
/// </summary>
public sealed class HttpEgressPluginModule : IBridgePluginModule, ITestablePlugin<IBridgePluginContext>
{
    public string TypeName     => "IETF.Http";
    public string DisplayName  => "HTTP / Webhook";
    public string Description  =>
        "Egress Atlas values to any HTTP endpoint. JSON, NDJSON, or InfluxDB line protocol; bearer, basic, API-key or OAuth2 authentication; retries on 429 and 5xx.";
    public string Category     => "Web";

    /// <summary>
    /// Tells the host which type each subscription's settings bind to.
    /// </summary>
    public Type SubscriptionType => typeof(HttpEgressSubscriptionOptions);

    public Task<PluginTestResult> TestAsync(IBridgePluginContext                context,
                                                         CancellationToken cancellationToken)
    {
        // Binding is passed as a lambda, so it happens only when PluginProbe invokes it, not
        // before this call.
        return PluginProbe.BindAndRunAsync(() => Bind(context), ProbeAsync, cancellationToken);
    }

    /// <summary>
    /// Shared by TestAsync and Create, so the probe and the live instance read the settings the
    /// same way.
    /// </summary>
    private static HttpEgressOptions Bind(IBridgePluginContext ctx)
        => PluginSettings.BindSettings<HttpEgressOptions>(ctx.Section);

    private static async Task<PluginTestResult> ProbeAsync(HttpEgressOptions opts,
                                                           CancellationToken cancellationToken)
    {
        // Started before the connection is built, so every result, passed or failed, reports the
        // full probe time.
        var sw = Stopwatch.StartNew();

        var connection = HttpEgressConnection.FromOptions(opts);
        HttpClientHandler handler;
        try
        {
            // Wrapped in its own try, so configuration errors are reported before any network call
            // is made.
            handler = HttpEgressHttpSender.BuildHandler(connection);
        }
        catch (Exception ex)
        {
            // Classifies the failure by message text. A message containing "certificate", or " key
            // " with a space on each side, is labelled TLS: "Cannot read key file" counts,
            // "keystore" does not. Any other message is labelled Client configuration.
            var failingStep = ex.Message.Contains("certificate",  StringComparison.OrdinalIgnoreCase)
                           || ex.Message.Contains(" key ",        StringComparison.OrdinalIgnoreCase)
                ? "TLS"
                : "Client configuration";

            return PluginTestResult.Failed(
                summary:     "Could not build the HTTP client for this configuration. The configured endpoint was not contacted.",
                elapsed:   sw.Elapsed,
                criterion: failingStep,
                detail:    ex.Message);
        }

        // The client and handler are disposed on every return path below, the client first.
        using (handler)
        using (var client = new HttpClient(handler) { Timeout = connection.RequestTimeout })
        {
            // None, Bearer, Basic and ApiKey all return here without sending any request.
            if (opts.AuthType != HttpEgressAuthType.OAuth2ClientCredentials)
            {
                // None of bearer/basic/api-key has a safe endpoint to probe, so building the
                // client is the whole test.
                return PluginTestResult.Passed(
                    "Verified client, TLS and proxy construction only. No subscription's Path+Method was called - that IS the egress write, and no other auth type has a safe endpoint to probe.",
                    sw.Elapsed);
            }

            try
            {
                // The returned token is discarded; success or an exception is the whole test.
                await HttpEgressHttpSender.RequestOAuthTokenAsync(connection, cancellationToken)
                    .ConfigureAwait(false);

                return PluginTestResult.Passed(
                    "Verified client/TLS/proxy construction and fetched an OAuth2 access token. No subscription's Path+Method was called - that IS the egress write.",
                    sw.Elapsed);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter admits only cancellations the caller did not request, such as a
                // request timing out, so this case is reported as a timeout.
                return PluginTestResult.Failed(
                    summary:   "The OAuth2 token request timed out. The configured endpoint was not contacted.",
                    elapsed: sw.Elapsed,
                    criterion: "OAuth token",
                    detail:  "No response from the token endpoint within the request timeout.");
            }
            catch (Exception ex)
            {
                // Any other exception from the token request becomes a Failed result, with its
                // message as the detail.
                return PluginTestResult.Failed(
                    summary:      "Could not obtain an OAuth2 access token. The configured endpoint was not contacted.",
                    elapsed:    sw.Elapsed,
                    criterion: "OAuth token",
                    detail:     ex.Message);
            }
        }
    }

    /// <summary>
    /// Binds the settings afresh on each call, so each instance gets its own options object and a
    /// logger whose category is HttpEgressInstance.
    /// </summary>
    public IBridgePlugin Create(IBridgePluginContext context)
    {
        var opts   = Bind(context);
        var logger = context.LoggerFactory.CreateLogger<HttpEgressInstance>();
        return new HttpEgressInstance(context, opts, logger);
    }
}
