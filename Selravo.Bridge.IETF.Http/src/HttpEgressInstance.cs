using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Bridge.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.IETF.Http;

/// <summary>
/// One HTTP egress instance. Implements the same <see cref="IBridgePlugin"/>
/// contract every other egress plugin does, so the bridge's routing loop does
/// not know it has no socket.
///
/// It holds no connection of its own: requests go out through a
/// <see cref="HttpEgressHttpSender"/> that is this instance's for its whole
/// lifetime, which is what keeps a reloaded config's warm connections warm.
///
/// Config reload (<see cref="IBridgePluginContext.OnConfigChange"/>) is wired:
/// the writer takes the new settings in place, and the subscription list is
/// rebuilt and the bridge prompted to tear down and recreate the subscriptions,
/// so a change to the mode, path or endpoint takes effect without a restart.
/// </summary>
internal sealed class HttpEgressInstance : IBridgePlugin, IPluginInstance, IAsyncDisposable, IConnectablePlugin
{
    private readonly HttpEgressHttpSender _sender;
    private readonly HttpEgressConnectionTracker _tracker;
    private readonly HttpEgressWriter _writer;
    private readonly ILogger _log;
    private readonly IDisposable _configChange;

    // Reassigned on config reload by the OnConfigChange delegate (runs on the
    // config-load thread); read by the bridge engine (a different thread).
    // volatile is enough: a list is never changed once it is published, so a
    // reader never sees one mid-build - it sees the old list or the new one.
    private volatile IReadOnlyList<EgressSubscription> _subscriptions;

    // Published through a volatile field for the same reason as _subscriptions:
    // ProbeConnectionAsync reads it while a config reload replaces it.
    private volatile HttpEgressConnection _connection;

    public HttpEgressInstance(IBridgePluginContext context, HttpEgressOptions options, ILogger log)
    {
        _log = log;
        Id = context.Id;
        // The connection settings ProbeConnectionAsync checks. They are replaced as a whole on
        // reload and never changed in place.
        _connection = HttpEgressConnection.FromOptions(options);
        // One tracker, shared with the sender below, so the outcome of every request reaches both
        // the context's reporter and ProbeConnectionAsync.
        _tracker = new HttpEgressConnectionTracker(context.Connection);
        // Created once and kept across reloads. It needs the tracker, so the tracker is built
        // first.
        _sender = new HttpEgressHttpSender(log, _tracker);
        _writer = new HttpEgressWriter(options, _sender, log);
        // BuildSubscriptions and LogConfigWarnings log with Id, so _log and Id must already be set
        // when these run.
        _subscriptions = BuildSubscriptions(options);
        LogConfigWarnings(options);

        // The subscription is kept so DisposeAsync can unhook the callback before the sender goes
        // away.
        _configChange = context.OnConfigChange(section =>
        {
            HttpEgressOptions fresh = PluginSettings.BindSettings<HttpEgressOptions>(section);
            // Order matters. The writer, connection and list are all replaced before
            // SubscriptionsChanged fires, so the bridge rebuilds from the new list and not the old
            // one.
            _writer.UpdateConfig(fresh);
            _connection = HttpEgressConnection.FromOptions(fresh);
            _subscriptions = BuildSubscriptions(fresh);
            LogConfigWarnings(fresh);

            // Let the bridge tear down and recreate our subscriptions so a
            // changed mode, path or endpoint takes effect without a restart.
            _log.LogInformation("HTTP egress instance '{Id}' reloaded; now {Count} subscription(s).",
                Id, _subscriptions.Count);
            // Raised last on purpose. With no handler attached, nothing happens and the new list
            // is simply read on the next access.
            SubscriptionsChanged?.Invoke(this);
        });
    }

    public string Id { get; }

    /// <summary>
    /// Always the same writer object, even across reloads. The bridge's reference to the target
    /// stays valid because the writer takes new settings through UpdateConfig.
    /// </summary>
    public IEgressTarget Target => _writer;

    /// <summary>
    /// May return a different list after each reload. A caller that needs a consistent view should
    /// read it once.
    /// </summary>
    public IReadOnlyList<EgressSubscription> Subscriptions => _subscriptions;

    public event Action<IBridgePlugin>? SubscriptionsChanged;

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    // No connection here, so a request made a second ago says nothing about now.
    public Task<PluginConnectionResult> ProbeConnectionAsync(CancellationToken cancellationToken)
    {
        // Read once so the check and the value returned agree, even if the pump records a new
        // result in between.
        PluginConnectionResult last = _tracker.Current;

        // A rejection of the credentials is observed again without the operator
        // having to do anything, so it settles the open question before the
        // settings are looked at.
        if (last is { State: PluginConnectionState.Failed, Definitive: true })
        {
            // Returned as-is, without looking at the settings.
            return Task.FromResult(last);
        }

        // A bad endpoint is a setting problem, and it stops being one only on a
        // save - so it must show Test connection what the journal already shows.
        return Task.FromResult(CheckSettings(_connection) ?? last);
    }

    /// <summary>
    /// Returns null when the settings raise no objection, or a Refused result naming the problem.
    /// For example, "localhost:8080" parses as an absolute URI with scheme "localhost" and is
    /// refused by the scheme test.
    /// </summary>
    private static PluginConnectionResult? CheckSettings(HttpEgressConnection conn)
    {
        // Checked here rather than left to the request, because the first request
        // is not the first event: it is announced by whatever happens to be
        // published, and a plugin that has published nothing yet would otherwise
        // answer the Base URL question with a shrug.
        if (string.IsNullOrWhiteSpace(conn.BaseUrl))
        {
            return PluginConnectionResult.Refused("The HTTP egress Base URL is blank.");
        }

        if (!Uri.TryCreate(conn.BaseUrl, UriKind.Absolute, out Uri? baseUri)
            || (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
        {
            return PluginConnectionResult.Refused(
                $"The HTTP egress Base URL '{conn.BaseUrl}' is not an absolute http or https URL.");
        }

        // Everything below is work that already happens when the connection
        // opens. A certificate that fails to load or a proxy address that does
        // not parse falls over here instead of on the first POST.
        try
        {
            using HttpClientHandler handler = HttpEgressHttpSender.BuildHandler(conn);

            // The handler does not dispose the client certificates it was given.
            foreach (X509Certificate certificate in handler.ClientCertificates)
            {
                // The handler is built only to prove it can be built, then thrown away. Its
                // certificates are released one by one and the handler by the using.
                certificate.Dispose();
            }

            // Null means no setting problem, so the caller falls back to the last observed result.
            return null;
        }
        catch (Exception ex)
        {
            // Every build failure counts as Refused because the cause is local. The endpoint has
            // not been contacted.
            return PluginConnectionResult.Refused(
                $"The connection to {conn.BaseUrl} cannot be set up: {PluginFailure.Describe(ex)}");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Unhooked first so a reload cannot run against a sender that is being disposed.
        _configChange.Dispose();
        await _sender.DisposeAsync().ConfigureAwait(false);
    }

    private IReadOnlyList<EgressSubscription> BuildSubscriptions(HttpEgressOptions options)
    {
        // Capacity is the number of sections. Skipped sections leave the list shorter.
        List<EgressSubscription> built = new(options.Subscriptions.Count);
        foreach ((string name, HttpEgressSubscriptionOptions section) in options.Subscriptions)
        {
            // A section with no Mode is the settings form's unclicked create
            // state. Skip it here rather than failing: this method runs once per
            // instance at construction and again on every config reload.
            if (HttpEgressSubscriptionConverter.TryToEgressSubscription(name, section, out EgressSubscription subscription))
            {
                built.Add(subscription);
            }
            else
            {
                _log.LogWarning("HTTP egress instance '{Id}': subscription '{Name}' has no Mode set; skipping.", Id, name);
            }
        }

        // A new list on every call that is never changed afterwards. The volatile publish of
        // _subscriptions relies on this.
        return built;
    }

    private void LogConfigWarnings(HttpEgressOptions options)
    {
        // Warnings are only logged. They never stop construction or a reload.
        foreach (string warning in HttpEgressValidator.ValidateConnection(options))
        {
            _log.LogWarning("HTTP egress instance '{Id}': {Warning}", Id, warning);
        }

        foreach ((string name, HttpEgressSubscriptionOptions section) in options.Subscriptions)
        {
            foreach (string warning in HttpEgressValidator.Validate(section, name))
            {
                _log.LogWarning("HTTP egress instance '{Id}': {Warning}", Id, warning);
            }
        }
    }
}
