using System.Net.Http;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.SignalR.Protocol;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MessagePack;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Core.Auth;

namespace Selravo.Atlas.Client;

/// <summary>
/// SignalR client for the Atlas value read model: <c>v_Value</c> per instance, per type, or for a
/// type property. Plain <c>HubConnection</c> underneath with MessagePack, automatic reconnect, and
/// an IAsyncEnumerable-shaped wrapper over <c>StreamAsync</c>.
///
/// Two security profiles:
///   - Auth turned off on the server: construct with the unauthenticated overload;
///     no token is needed.
///   - Transport auth on: pass a bearer-token provider (or a full
///     <see cref="PulseCredentials"/> to use the bundled <see cref="PulseClientCredentialsHandler"/>
///     so your code doesn't have to wire up token refresh itself).
/// </summary>
public sealed class AtlasClient : IAsyncDisposable
{
    private readonly HubConnection _connection;
    private readonly PulseClientCredentialsHandler? _ownedTokenHandler;

    public string Branch { get; }
    public string Domain { get; }

    public HubConnectionState State => _connection.State;
    public event Func<Exception?, Task> Reconnecting
    {
        add => _connection.Reconnecting += value;
        remove => _connection.Reconnecting -= value;
    }

    public event Func<string?, Task> Reconnected
    {
        add => _connection.Reconnected += value;
        remove => _connection.Reconnected -= value;
    }

    public event Func<Exception?, Task> Closed
    {
        add => _connection.Closed += value;
        remove => _connection.Closed -= value;
    }

    /// <summary>
    /// Unauthenticated client. Use against a host with auth disabled.
    /// </summary>
    public AtlasClient(string serverBaseUrl, string branch, string domain)
        : this(serverBaseUrl, branch, domain, configureHttp: null)
    {
    }

    /// <summary>
    /// Client authenticated by a bearer-token provider delegate. You own token acquisition and
    /// lifecycle; pass this when you already have a token source.
    /// </summary>
    public AtlasClient(string serverBaseUrl, string branch, string domain, Func<Task<string?>>? accessTokenProvider)
        : this(serverBaseUrl, branch, domain,
            accessTokenProvider is null ? null : options => options.AccessTokenProvider = accessTokenProvider)
    {
    }

    /// <summary>
    /// Client authenticated by full <see cref="PulseCredentials"/> using the bundled
    /// <see cref="PulseClientCredentialsHandler"/> as the token source. Owns the handler: disposed
    /// when this client disposes.
    /// </summary>
    public AtlasClient(string serverBaseUrl, string branch, string domain, PulseCredentials credentials, ILogger logger)
        : this(serverBaseUrl, branch, domain,
            new PulseClientCredentialsHandler(
                credentials ?? throw new ArgumentNullException(nameof(credentials)),
                logger ?? throw new ArgumentNullException(nameof(logger)),
                $"Atlas value hub ({serverBaseUrl})"))
    {
    }

    /// <summary>
    /// The handler is created by the public credentials overload and passed in here, so the token
    /// lambda and _ownedTokenHandler point at the same instance. That instance is disposed in
    /// DisposeAsync.
    /// </summary>
    private AtlasClient(string serverBaseUrl, string branch, string domain, PulseClientCredentialsHandler handler)
        : this(serverBaseUrl, branch, domain, options => options.AccessTokenProvider = () => handler.GetTokenAsync())
    {
        _ownedTokenHandler = handler;
    }

    /// <summary>
    /// All three strings are required. Branch and domain are both kept as properties and built into
    /// the hub URL, so this connection is bound to one branch and domain for its whole life.
    /// </summary>
    internal AtlasClient(string serverBaseUrl, string branch, string domain, Action<HttpConnectionOptions>? configureHttp)
    {
        ArgumentNullException.ThrowIfNull(serverBaseUrl);
        ArgumentNullException.ThrowIfNull(branch);
        ArgumentNullException.ThrowIfNull(domain);

        Branch = branch;
        Domain = domain;

        var url = $"{serverBaseUrl.TrimEnd('/')}/hubs/v1/branches/{Uri.EscapeDataString(branch)}/domains/{Uri.EscapeDataString(domain)}/subscribe";

        // The configureHttp delegate runs when the connection is built. A null delegate leaves the
        // HTTP options at their defaults, which means no access token is sent.
        var builder = new HubConnectionBuilder()
            .WithUrl(url, options => configureHttp?.Invoke(options))
            .WithAutomaticReconnect(new ExponentialBackoffRetryPolicy());

        // Registering IHubProtocol here makes MessagePack the wire format in place of the default
        // JSON. The serializer options must match the server's, or the row-set DTOs will not
        // deserialize.
        builder.Services.AddSingleton<IHubProtocol>(_ =>
            new CountingHubProtocol(new MessagePackHubProtocol(Options.Create(new MessagePackHubProtocolOptions
            {
                SerializerOptions = ConnectorMessagePackOptions.Options
            }))));

        _connection = builder.Build();
    }

    /// <summary>
    /// StartAsync must complete before any Subscribe or GetRange call is made on this connection.
    /// </summary>
    public Task ConnectAsync(CancellationToken ct = default) => _connection.StartAsync(ct);

    public Task DisconnectAsync(CancellationToken ct = default) => _connection.StopAsync(ct);

    /// <summary>
    /// Each call opens its own server stream. It ends when the server completes it, the token is
    /// cancelled, or the connection closes. Whether the stream is resumed after a reconnect is not
    /// handled here.
    /// </summary>
    public IAsyncEnumerable<ValueRowSetDto> SubscribeToInstancePropertyAsync(
        string instanceUri,
        string propertyUri,
        bool includeWatermarks = false,
        CancellationToken ct = default)
        => _connection.StreamAsync<ValueRowSetDto>(
            "SubscribeToInstanceProperty", instanceUri, propertyUri, includeWatermarks, ct);

    /// <summary>
    /// emitFullRow and includeWatermarks are passed straight to the server in the same order as the
    /// hub method's parameters. Reordering these arguments changes what the server receives.
    /// </summary>
    public IAsyncEnumerable<ValueRowSetDto> SubscribeToInstanceAsync(
        string instanceUri,
        bool emitFullRow = true,
        bool includeWatermarks = false,
        CancellationToken ct = default)
        => _connection.StreamAsync<ValueRowSetDto>(
            "SubscribeToInstance", instanceUri, emitFullRow, includeWatermarks, ct);

    public IAsyncEnumerable<ValueRowSetDto> SubscribeToInstancePropertyOfTypeAsync(
        string typeUri,
        string propertyUri,
        bool includeWatermarks = false,
        CancellationToken ct = default)
        => _connection.StreamAsync<ValueRowSetDto>(
            "SubscribeToInstancePropertyOfType", typeUri, propertyUri, includeWatermarks, ct);

    public IAsyncEnumerable<ValueRowSetDto> SubscribeToInstanceOfTypeAsync(
        string typeUri,
        bool emitFullRow = true,
        bool includeWatermarks = false,
        CancellationToken ct = default)
        => _connection.StreamAsync<ValueRowSetDto>(
            "SubscribeToInstanceOfType", typeUri, emitFullRow, includeWatermarks, ct);

    /// <summary>
    /// Live type read model: a stream of <see cref="TypeDescriptionDto"/> events for the given type.
    /// </summary>
    public IAsyncEnumerable<TypeDescriptionDto> SubscribeToTypeDescriptionAsync(
        string typeUri,
        CancellationToken ct = default)
        => _connection.StreamAsync<TypeDescriptionDto>("SubscribeToTypeDescription", typeUri, ct);

    /// <summary>
    /// fromTicks and toTicks are sent as given, with no check that the range is ordered or valid.
    /// </summary>
    public IAsyncEnumerable<ValueRowSetDto> GetRangeInstancePropertyAsync(
        string instanceUri, string propertyUri, long fromTicks, long toTicks, CancellationToken ct = default)
        => _connection.StreamAsync<ValueRowSetDto>(
            "GetRangeInstanceProperty", instanceUri, propertyUri, fromTicks, toTicks, ct);

    public IAsyncEnumerable<ValueRowSetDto> GetRangeInstanceAsync(
        string instanceUri, long fromTicks, long toTicks, CancellationToken ct = default)
        => _connection.StreamAsync<ValueRowSetDto>(
            "GetRangeInstance", instanceUri, fromTicks, toTicks, ct);

    public IAsyncEnumerable<ValueRowSetDto> GetRangeTypePropertyAsync(
        string typeUri, string propertyUri, long fromTicks, long toTicks, CancellationToken ct = default)
        => _connection.StreamAsync<ValueRowSetDto>(
            "GetRangeTypeProperty", typeUri, propertyUri, fromTicks, toTicks, ct);

    public IAsyncEnumerable<ValueRowSetDto> GetRangeTypeAsync(
        string typeUri, long fromTicks, long toTicks, CancellationToken ct = default)
        => _connection.StreamAsync<ValueRowSetDto>(
            "GetRangeType", typeUri, fromTicks, toTicks, ct);

    /// <summary>
    /// The connection is awaited first so that no token request reaches the handler after it has
    /// been disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _connection.DisposeAsync().ConfigureAwait(false);
        // Dispose the bearer-token handler only after the connection: the connection's access
        // token provider calls into it.
        _ownedTokenHandler?.Dispose();
    }

    internal sealed class ExponentialBackoffRetryPolicy : IRetryPolicy
    {
        /// <summary>
        /// Delays run 1, 2, 4 and 8 seconds, then 16 seconds for every later attempt. Null is never
        /// returned, so automatic reconnect keeps retrying until the connection is stopped or
        /// disposed.
        /// </summary>
        public TimeSpan? NextRetryDelay(RetryContext retryContext) => retryContext.PreviousRetryCount switch
        {
            0 => TimeSpan.FromSeconds(1),
            1 => TimeSpan.FromSeconds(2),
            2 => TimeSpan.FromSeconds(4),
            3 => TimeSpan.FromSeconds(8),
            _ => TimeSpan.FromSeconds(16)
        };
    }
}
