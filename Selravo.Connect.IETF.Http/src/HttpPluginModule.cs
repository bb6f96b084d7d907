using Microsoft.Extensions.Logging;
using Selravo.Connect.Abstractions;
using Selravo.Connect.IETF.Http.Chain;
using Selravo.Connect.IETF.Http.Config;
using Selravo.Connect.IETF.Http.Http;
using Selravo.Connect.IETF.Http.Steps;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.IETF.Http;

/// <summary>
/// Plugin module for HTTP/REST connector instances.
/// </summary>
public sealed class HttpPluginModule : IConnectorPluginModule
{
    /// <summary>Stable identifier for the HTTP connector plugin.</summary>
    public string TypeName => "IETF.Http";

    /// <summary>Human-readable type name shown in Platform.</summary>
    public string DisplayName => "HTTP / REST";

    /// <summary>Summary shown for the HTTP connector type.</summary>
    public string Description => "Reads JSON from HTTP/REST APIs and republishes it to Atlas - configurable" +
        " routes with JSONPath response mapping, pagination and authentication; realtime via polling or Server-Sent Events.";

    /// <summary>UI category for the protocol family.</summary>
    public string Category => "Interop";

    /// <summary>
    /// Builds an HTTP/REST instance.
    ///
    /// The instance is created whatever the configuration looks like. An instance whose configuration
    /// cannot be used - a Base URL that is not an absolute http or https address, or OAuth2 without a
    /// token URL - refuses the connection check instead.
    /// </summary>
    public IConnectorPlugin Create(IConnectorPluginContext context)
    {
        var config = PluginSettings.BindSettings<HttpConnectorConfig>(context.Section);
        var logger = context.LoggerFactory.CreateLogger("Selravo.Connect.IETF.Http");
        // The Base URL check runs first, so a configuration with both a bad address and OAuth2
        // lacking a token URL reports only the address; a null refusal means the configuration is
        // usable.
        var refusal = !Uri.TryCreate(config.BaseUrl, UriKind.Absolute, out var baseUri)
            || baseUri.Scheme is not ("http" or "https")
                ? $"BaseUrl '{config.BaseUrl}' is not an absolute http or https address."
                : config.Auth?.LacksTokenUrl == true
                    ? "OAuth2 needs a token URL."
                    : null;
        return new HttpInstance(context.Id, config, logger, refusal);
    }
}

/// <summary>
/// One HTTP/REST poller: the authentication step, the execution steps, pagination and publishing all live
/// in <see cref="HttpDatasource"/> - this is just the plugin wrapper that exposes it to the host.
///
/// A configuration that cannot be used refuses the connection check instead of coming up. The instance
/// loads regardless (see <see cref="HttpPluginModule.Create" />) and keeps its datasource.
/// </summary>
internal sealed class HttpInstance : IConnectorPlugin, IConnectablePlugin
{
    private static readonly TimeSpan StartBudget = TimeSpan.FromSeconds(20);

    private readonly HttpClientProvider _clientProvider;
    private readonly StepRunner _stepRunner;
    private readonly HttpDatasource _datasource;
    private readonly ILogger _log;
    private readonly string? _refusal;

    public HttpInstance(string instanceId, HttpConnectorConfig config, ILogger logger, string? refusal = null)
    {
        Id = instanceId;
        _log = logger;
        _refusal = refusal;
        // One client is shared by the step runner, the chain runner and the datasource, so all of
        // them see the same timeout and TLS settings.
        _clientProvider = new HttpClientProvider(config.TimeoutSeconds, config.IgnoreSslErrors);
        var client = _clientProvider.Client;
        var extractor = new JsonPathExtractor();
        _stepRunner = new StepRunner(config, client, extractor, logger);
        var chain = new ChainRunner(client, _stepRunner, extractor, logger);
        _datasource = new HttpDatasource(instanceId, config, client, _stepRunner, chain, extractor, logger);
    }

    public string Id { get; }

    /// <inheritdoc />
    public IDatasource Datasource => _datasource;

    /// <inheritdoc />
    public event Action<IConnectorPlugin>? DescriptorsChanged
    {
        // Empty accessors: this instance never raises DescriptorsChanged, so subscriptions are
        // dropped.
        add { }
        remove { }
    }

    /// <inheritdoc />
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // A refused configuration skips the start-up steps entirely; the connection check reports
        // the refusal instead.
        if (_refusal is not null)
        {
            return;
        }
        // The start-up steps are prepared here, but not waited for beyond StartBudget; running out of
        // that budget is logged and the instance keeps running.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // With a 20 s budget the host waits at most that long here even if the steps would take
        // longer.
        budget.CancelAfter(StartBudget);
        try
        {
            await InitializeAsync(budget.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            _log.LogWarning(
                "HTTP instance '{Id}': the start-up steps did not finish within {Seconds} s; the instance keeps running and the connection check will retry them.",
                Id, StartBudget.TotalSeconds);
        }
    }

    /// <summary>
    /// Prepares the step runner before the instance's first cycle.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct)
    {
        await _stepRunner.InitializeAsync(ct);
    }

    /// <summary>
    /// How long the connection check waits for the server before answering Unreachable.
    /// </summary>
    internal TimeSpan ProbeBudget { get; init; } = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Verifies reachability: steps that failed before are run again first, and a failure among them is
    /// the answer; otherwise the Base URL is probed. Rejected credentials and TLS rejections are Refused,
    /// server errors, timeouts and other failures are Unreachable.
    /// </summary>
    public async Task<PluginConnectionResult> ProbeConnectionAsync(CancellationToken cancellationToken)
    {
        if (_refusal is not null)
        {
            return PluginConnectionResult.Refused(_refusal);
        }
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(ProbeBudget);
        try
        {
            // A non-null result means an outstanding step was retried; with no failure attached
            // the check goes on to probe the Base URL.
            if (await _stepRunner.RetryOutstandingStepsAsync(budget.Token) is (var step, var failure)
                && failure is not null)
            {
                // A 401/403, a 400 from the authentication step or a TLS rejection refuses the credentials.
                var text = $"Step '{step.Name}' failed: {PluginFailure.Describe(failure.Exception)}";
                // Only the step named "__auth" turns a 400 into Refused; a 400 from any other step
                // is reported as Unreachable.
                return failure.Status is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
                    || (step.Name == "__auth" && failure.Status == System.Net.HttpStatusCode.BadRequest)
                    || TlsRejection.IsIn(failure.Exception)
                        ? PluginConnectionResult.Refused(text)
                        : PluginConnectionResult.Unreachable(text);
            }
            var status = await _stepRunner.ProbeBaseUrlAsync(budget.Token);
            // Checked in this order: any 5xx is Unreachable, 401/403 is Refused, and every other
            // status, including 4xx codes such as 404, counts as Connected.
            return status is >= System.Net.HttpStatusCode.InternalServerError
                ? PluginConnectionResult.Unreachable($"The server answered {(int)status} {status}.")
                : status is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
                    ? PluginConnectionResult.Refused($"The server refused the credentials ({(int)status} {status}).")
                    : PluginConnectionResult.Connected;
        }
        // The host's own cancellation propagates.
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        // Running out of the probe budget is answered as the server not answering.
        catch (OperationCanceledException) when (budget.IsCancellationRequested)
        {
            return PluginConnectionResult.Unreachable(
                $"The server did not answer the connection check within {ProbeBudget.TotalSeconds:0} s.");
        }
        catch (TaskCanceledException tce)
        {
            // Reached for a TaskCanceledException when neither the host token nor the probe budget
            // was cancelled, such as the HTTP client's own timeout from TimeoutSeconds.
            return PluginConnectionResult.Unreachable(PluginFailure.Describe(tce));
        }
        catch (Exception ex)
        {
            // Any other exception, such as a DNS or socket failure, is mapped to a connection
            // result rather than thrown to the host.
            return HttpConnectionFailure.Classify(ex);
        }
    }

    /// <summary>
    /// Disposal runs datasource first, then the step runner, then the client provider, since the
    /// first two use the client it owns.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _datasource.DisposeAsync();
        await _stepRunner.DisposeAsync();
        _clientProvider.Dispose();
    }
}
