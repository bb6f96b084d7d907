/*
 * Builds Atlas clients that all take bearer tokens from one shared credentials handler. The
 * constructor gives that handler a delegate that runs Resolve against the configuration, so
 * Resolve is not run at construction and the handler decides when settings are read. Resolve binds
 * the Atlas:Auth section, replaces its mode with one parsed from the raw mode key, and hands the
 * options to the connection auth resolver. Create wraps each new client in an adapter that
 * forwards every member unchanged. Disposing the factory disposes the shared handler that every
 * created client calls for tokens.
 */
using System.Net.Http;
using System.Net.Security;
using Serilog;
using Selravo.Atlas.Client;
using Selravo.Core.Agent;
using Selravo.Core.Auth;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Core.Configuration;
using Selravo.Core.Plugins.Abstractions;
using System.Net.Http.Json;
using System.Net.Http.Headers;
namespace Selravo.Bridge;

/// <summary>
/// Creates <see cref="AtlasClient"/> instances for the given base URL and branch/domain,
/// authenticated with bearer tokens from a credentials handler resolved from settings.
/// </summary>
public sealed class AtlasClientFactory : IAtlasClientFactory, IDisposable
{
    /// <summary>
    /// These three labels go to ConnectionAuthResolver.Resolve; Product also selects the host
    /// identity, and Connection is also given to the token handler.
    /// </summary>
    internal const string Product = "Bridge";
    internal const string Connection = "Atlas connection";
    internal const string Page = "Atlas";

    /// <summary>
    /// A single handler serves every client made by Create, so all of them draw tokens from the
    /// same source.
    /// </summary>
    private readonly PulseClientCredentialsHandler _tokenHandler;

    /// <summary>
    /// The mode is read from this key's raw text, both when resolving and when reporting, rather
    /// than taken from the bound options.
    /// </summary>
    internal const string ModeKey = "Atlas:Auth:Mode";

    public AtlasClientFactory(IConfiguration configuration,
        ILogger<AtlasClientFactory> logger)
    {
        // The lambda captures the configuration, so each time the handler invokes it, Resolve
        // reads whatever the configuration holds at that moment.
        _tokenHandler = new PulseClientCredentialsHandler(() => Resolve(configuration),
            logger,
            Connection);
    }

    internal static ConnectionAuthResult Resolve(IConfiguration configuration)
    {
        // A missing Atlas:Auth section makes Get return null, and default options are used
        // instead.
        var options = configuration.GetSection("Atlas:Auth").Get<AtlasAuthOptions>()
                      ?? new AtlasAuthOptions();
        // Overwrites any Mode that binding produced, so the parsed text of the mode key always
        // wins.
        options.Mode = StoredConnectionAuthMode.Parse(ConfigurationText.Of(configuration, ModeKey));
        return ConnectionAuthResolver.Resolve(options.ToBlock(),
                     PulseConnection.HostIdentity(configuration, Product),
                     Product, Connection, Page);
    }

    /// <summary>
    /// Logs an unreadable own mode.
    /// </summary>
    internal static void ReportUnreadableMode(IConfiguration configuration, Serilog.ILogger log,
                                              string? settingsFile = null)
        => ReportUnreadableMode(configuration, new Action<string>(
            error => log.ForContext<AtlasClientFactory>().Error("{Error}", error)), settingsFile);

    /// <summary>
    /// Without a settings file the reader gets a null fileRead and works from configuration text
    /// alone; with one, it may also read the mode directly from that file under the same key.
    /// </summary>
    internal static void ReportUnreadableMode(IConfiguration configuration, Action<string> reportError,
                                              string? settingsFile = null)
        => StoredConnectionAuthMode.Read(ConfigurationText.Of(configuration, ModeKey),
            source: "settings.config", propagationLabel: "Atlas:Auth",
            report: reportError,
            fileRead: settingsFile == null ? null : () => ConfigurationFileText.ValueAt(settingsFile, ModeKey));

    /// <summary>
    /// Each call builds a new client; the token delegate calls the shared handler only when the
    /// client asks for a token.
    /// </summary>
    public IAtlasClient Create(string serverBaseUrl, string branch, string domain)
        => new AtlasClientAdapter(new AtlasClient(serverBaseUrl, branch, domain,
            () => _tokenHandler.GetTokenAsync()));

    /// <summary>
    /// Gives internal code the handler itself, the same instance every created client uses.
    /// </summary>
    internal PulseClientCredentialsHandler TokenHandler => _tokenHandler;

    public void Dispose() => _tokenHandler.Dispose();
}

/// <summary>
/// Wraps the concrete <see cref="AtlasClient"/> and exposes it through the
/// <see cref="IAtlasClient"/> interface. All methods are delegated directly.
/// </summary>
internal sealed class AtlasClientAdapter(AtlasClient inner) : IAtlasClient, IAsyncDisposable
{
    public string Branch => inner.Branch;
    public string Domain => inner.Domain;

    public Microsoft.AspNetCore.SignalR.Client.HubConnectionState State => inner.State;

    /// <summary>
    /// Add and remove pass straight through, so subscribers are attached to the inner client's
    /// event and the adapter stores no handlers of its own.
    /// </summary>
    public event Func<Exception?, Task>? Reconnecting
    {
        add => inner.Reconnecting += value;
        remove => inner.Reconnecting -= value;
    }
    public event Func<string?, Task>? Reconnected
    {
        add => inner.Reconnected += value;
        remove => inner.Reconnected -= value;
    }
    public event Func<Exception?, Task>? Closed
    {
        add => inner.Closed += value;
        remove => inner.Closed -= value;
    }

    public Task ConnectAsync(CancellationToken ct = default) => inner.ConnectAsync(ct);
    public Task DisconnectAsync(CancellationToken ct = default) => inner.DisconnectAsync(ct);

    public IAsyncEnumerable<Selravo.Atlas.Shared.Ingestion.ValueRowSetDto> SubscribeToInstancePropertyAsync(
        string instanceUri, string propertyUri, bool includeWatermarks, CancellationToken ct = default)
        => inner.SubscribeToInstancePropertyAsync(instanceUri, propertyUri, includeWatermarks, ct);

    public IAsyncEnumerable<Selravo.Atlas.Shared.Ingestion.ValueRowSetDto> SubscribeToInstanceAsync(
        string instanceUri, bool emitFullRow, bool includeWatermarks, CancellationToken ct = default)
        => inner.SubscribeToInstanceAsync(instanceUri, emitFullRow, includeWatermarks, ct);

    public IAsyncEnumerable<Selravo.Atlas.Shared.Ingestion.ValueRowSetDto> SubscribeToInstancePropertyOfTypeAsync(
        string typeUri, string propertyUri, bool includeWatermarks, CancellationToken ct = default)
        => inner.SubscribeToInstancePropertyOfTypeAsync(typeUri, propertyUri, includeWatermarks, ct);

    public IAsyncEnumerable<Selravo.Atlas.Shared.Ingestion.ValueRowSetDto> SubscribeToInstanceOfTypeAsync(
        string typeUri, bool emitFullRow, bool includeWatermarks, CancellationToken ct = default)
        => inner.SubscribeToInstanceOfTypeAsync(typeUri, emitFullRow, includeWatermarks, ct);

    public IAsyncEnumerable<Selravo.Atlas.Shared.Ingestion.TypeDescriptionDto> SubscribeToTypeDescriptionAsync(
        string typeUri, CancellationToken ct = default)
        => inner.SubscribeToTypeDescriptionAsync(typeUri, ct);

    /// <summary>
    /// fromTicks and toTicks are passed through unchecked; any validation of the range belongs to
    /// the inner client.
    /// </summary>
    public IAsyncEnumerable<Selravo.Atlas.Shared.Ingestion.ValueRowSetDto> GetRangeInstancePropertyAsync(
        string instanceUri,
        string propertyUri,
        long fromTicks, long toTicks,
        CancellationToken ct = default)
        => inner.GetRangeInstancePropertyAsync(instanceUri, propertyUri, fromTicks, toTicks, ct);

    public IAsyncEnumerable<Selravo.Atlas.Shared.Ingestion.ValueRowSetDto> GetRangeInstanceAsync(
        string instanceUri,
        long fromTicks, long toTicks,
        CancellationToken ct = default)
        => inner.GetRangeInstanceAsync(instanceUri, fromTicks, toTicks, ct);

    public IAsyncEnumerable<Selravo.Atlas.Shared.Ingestion.ValueRowSetDto> GetRangeTypePropertyAsync(
        string typeUri,
        string propertyUri,
        long fromTicks, long toTicks,
        CancellationToken ct = default)
        => inner.GetRangeTypePropertyAsync(typeUri, propertyUri, fromTicks, toTicks, ct);

    public IAsyncEnumerable<Selravo.Atlas.Shared.Ingestion.ValueRowSetDto> GetRangeTypeAsync(
        string typeUri,
        long fromTicks, long toTicks,
        CancellationToken ct = default)
        => inner.GetRangeTypeAsync(typeUri, fromTicks, toTicks, ct);

    /// <summary>
    /// Disposes only the wrapped client; the factory's shared token handler stays alive for other
    /// clients.
    /// </summary>
    public ValueTask DisposeAsync() => inner.DisposeAsync();
}
