using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Selravo.Portal.Shared.Instances;
using Selravo.Portal.Shared.Licenses;
using Selravo.Portal.Shared.Messages;
using Selravo.Portal.Shared.Notifications;
using Selravo.Portal.Shared.PulseIdentity;

namespace Selravo.Portal.Client;

/// <summary>
/// A component's link to its host - Pulse, or for Pulse the Portal - at <see cref="PortalClientOptions.HostUrl"/>:
/// messages are posted to <see cref="MessagesPath"/>, and instance and licence changes arrive over the
/// <see cref="HubPath"/> hub once the instance has subscribed to them.
/// </summary>
/// <remarks>
/// Every request carries the <c>X-Api-Key</c> header, the access token when there is a provider for
/// one, and a fresh <see cref="PulseIdentityContract.Header"/> token when there is a provider for that.
/// A message the host does not take now is held in a <see cref="MessageOutbox"/> and retried when
/// <see cref="PortalClientOptions.RetryUnacknowledged"/> is set.
/// </remarks>
public sealed class PortalClient : IAsyncDisposable
{
    /// <summary>The hub instance and licence changes arrive on.</summary>
    public const string HubPath = "/api/subscribe";

    /// <summary>Where messages are posted.</summary>
    public const string MessagesPath = "/api/messages";

    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromMinutes(5);

    private readonly PortalClientOptions _options;
    private readonly ILogger<PortalClient> _logger;
    private readonly Func<HttpMessageHandler>? _handlerFactory;
    private readonly HttpClient _http;
    private readonly MessageOutbox _outbox;
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    private readonly object _gate = new();

    private HubConnection? _hub;
    private CancellationTokenSource? _linkCts;
    private volatile bool _connected;
    private PortalIdentityRefusal? _identityRefusal;

    /// <param name="options">Where the host is and who this instance is.</param>
    /// <param name="logger">Where the link's state is logged.</param>
    /// <param name="handlerFactory">Makes the handler each client's requests go through; the platform's own when null.</param>
    public PortalClient(PortalClientOptions options, ILogger<PortalClient> logger, Func<HttpMessageHandler>? handlerFactory = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _handlerFactory = handlerFactory;
        _http = handlerFactory is null ? new HttpClient() : new HttpClient(handlerFactory());
        _http.Timeout = TimeSpan.FromSeconds(30);
        _outbox = new MessageOutbox(SendOnceAsync, RetryDelay, logger, options.HostUrl);
    }

    /// <summary>Raised for each instance change the host pushes.</summary>
    public event Action<InstanceDto, ChangeType>? OnInstanceChanged;

    /// <summary>Raised for each licence change the host pushes.</summary>
    public event Action<LicenseJwtDto, ChangeType>? OnLicenseChanged;

    /// <summary>Raised when the host has pushed the complete licence set of this instance.</summary>
    public event Action<LicenseSyncCompleteDto>? OnLicenseSyncComplete;

    /// <summary>Raised when the hub connection opens; the argument says whether earlier attempts had failed.</summary>
    public event Action<bool>? OnConnected;

    /// <summary>Whether the hub connection is open.</summary>
    public bool IsConnected => _connected;

    /// <summary>The host's most recent refusal of this instance's identity; null once it accepts it again.</summary>
    public PortalIdentityRefusal? IdentityRefusal
    {
        get { lock (_gate) return _identityRefusal; }
    }

    /// <summary>
    /// Opens the hub connection and keeps it open, trying again with a growing delay whenever it cannot
    /// be opened or is lost, until <see cref="DisconnectAsync"/> or <paramref name="cancellationToken"/>.
    /// Returns once the first connection is open.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        CancellationTokenSource link;
        lock (_gate)
        {
            _linkCts?.Dispose();
            _linkCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            link = _linkCts;
        }

        _outbox.Resume();
        if (!_options.IdentityPersisted)
            _logger.LogWarning("{Component} instance {InstanceId} is not stored on disk; it will announce itself under a new identity after a restart",
                _options.Component, _options.InstanceId);

        await ConnectLoopAsync(link.Token, recovered: false).ConfigureAwait(false);
    }

    private async Task ConnectLoopAsync(CancellationToken ct, bool recovered)
    {
        var attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            HubConnection? hub = null;
            try
            {
                // A fresh identity token for each connection: it lives only minutes.
                var identityToken = _options.IdentityTokenProvider is { } identity
                    ? await identity(ct).ConfigureAwait(false)
                    : null;
                hub = BuildHub(identityToken);
                await _connectGate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    await hub.StartAsync(ct).ConfigureAwait(false);
                    await hub.InvokeAsync("SubscribePulse", _options.InstanceId, ct).ConfigureAwait(false);
                    lock (_gate) _hub = hub;
                    _connected = true;
                }
                finally
                {
                    _connectGate.Release();
                }

                _logger.LogInformation("{Component} connected to {Host}", _options.Component, _options.HostUrl);
                OnConnected?.Invoke(recovered || attempt > 0);
                _outbox.Kick();
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                if (hub is not null)
                    await hub.DisposeAsync().ConfigureAwait(false);
                return;
            }
            catch (Exception ex)
            {
                if (hub is not null)
                    await hub.DisposeAsync().ConfigureAwait(false);
                NoteRefusal(ex.Message);
                attempt++;
                if (attempt == 1)
                    _logger.LogWarning("{Component} could not connect to {Host}: {Error}; retrying", _options.Component, _options.HostUrl, ex.Message);
                else
                    _logger.LogDebug("{Component} connect attempt {Attempt} to {Host} failed: {Error}", _options.Component, attempt, _options.HostUrl, ex.Message);
            }

            try
            {
                await Task.Delay(RetryDelay(attempt), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private HubConnection BuildHub(string? identityToken)
    {
        var hub = new HubConnectionBuilder()
            .WithUrl(_options.HostUrl + HubPath, options =>
            {
                options.Headers[PortalClientOptions.ApiKeyHeader] = PortalClientOptions.ApiKey;
                if (_options.AccessTokenProvider is { } access)
                    options.AccessTokenProvider = async () => await access(CancellationToken.None).ConfigureAwait(false);
                if (_handlerFactory is { } factory)
                    options.HttpMessageHandlerFactory = _ => factory();
                if (!string.IsNullOrEmpty(identityToken))
                    options.Headers[PulseIdentityContract.Header] = identityToken;
            })
            .Build();

        hub.On<InstanceDto, ChangeType>("InstanceChanged", (dto, change) => OnInstanceChanged?.Invoke(dto, change));
        hub.On<LicenseJwtDto, ChangeType>("LicenseChanged", (envelope, change) => OnLicenseChanged?.Invoke(envelope, change));
        hub.On<LicenseSyncCompleteDto>(LicenseSyncContract.Complete, summary => OnLicenseSyncComplete?.Invoke(summary));
        hub.Closed += error => OnClosedAsync(hub, error);
        return hub;
    }

    private async Task OnClosedAsync(HubConnection hub, Exception? error)
    {
        CancellationToken ct;
        lock (_gate)
        {
            if (!ReferenceEquals(_hub, hub))
                return;
            _hub = null;
            ct = _linkCts?.Token ?? new CancellationToken(canceled: true);
        }

        _connected = false;
        if (ct.IsCancellationRequested)
            return;

        if (error is not null)
            NoteRefusal(error.Message);
        _logger.LogWarning("{Component} lost its connection to {Host}: {Error}; reconnecting",
            _options.Component, _options.HostUrl, error?.Message ?? "closed by the host");

        await hub.DisposeAsync().ConfigureAwait(false);
        _ = Task.Run(() => ConnectLoopAsync(ct, recovered: true), CancellationToken.None);
    }

    /// <summary>Closes the hub connection, stops reconnecting, and gives up held messages.</summary>
    public async Task DisconnectAsync()
    {
        HubConnection? hub;
        lock (_gate)
        {
            _linkCts?.Cancel();
            hub = _hub;
            _hub = null;
        }

        _connected = false;
        await _outbox.StopAsync().ConfigureAwait(false);

        if (hub is not null)
        {
            try
            {
                await hub.StopAsync().ConfigureAwait(false);
            }
            finally
            {
                await hub.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Posts <paramref name="message"/> to the host. What the host does not take now is held and tried
    /// again when <see cref="PortalClientOptions.RetryUnacknowledged"/> is set.
    /// </summary>
    public async Task<MessageSendResult> SendMessageAsync(MessagePayloadDto message, CancellationToken cancellationToken = default)
    {
        var attempt = await SendOnceAsync(message, cancellationToken).ConfigureAwait(false);
        if (attempt.Outcome.Result == MessageSendResult.Sent)
            _outbox.Accepted(message);
        else if (attempt.Retryable && _options.RetryUnacknowledged)
            _outbox.Hold(message);

        return attempt.Outcome.Result;
    }

    private async Task<SendAttempt> SendOnceAsync(MessagePayloadDto message, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _options.HostUrl + MessagesPath)
            {
                Content = JsonContent.Create(message),
            };
            request.Headers.Add(PortalClientOptions.ApiKeyHeader, PortalClientOptions.ApiKey);
            if (_options.AccessTokenProvider is { } access && await access(ct).ConfigureAwait(false) is { Length: > 0 } token)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (_options.IdentityTokenProvider is { } identity && await identity(ct).ConfigureAwait(false) is { Length: > 0 } signed)
                request.Headers.Add(PulseIdentityContract.Header, signed);

            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                lock (_gate) _identityRefusal = null;
                return new SendAttempt(new MessageSendOutcome(MessageSendResult.Sent), Retryable: false);
            }

            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if ((int)response.StatusCode == PulseIdentityContract.RefusalStatusCode && RefusalIn(body) is { } reason)
            {
                NoteRefusal(PulseIdentityContract.FormatHubRefusal(reason));
                return new SendAttempt(new MessageSendOutcome(MessageSendResult.Refused, reason), Retryable: false);
            }

            return response.StatusCode switch
            {
                // The host is busy or not ready for messages: held and tried again.
                HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable
                    => new SendAttempt(new MessageSendOutcome(MessageSendResult.Suppressed), Retryable: true),
                // A token the host did not take may be taken once renewed.
                HttpStatusCode.Unauthorized or HttpStatusCode.RequestTimeout
                    => new SendAttempt(new MessageSendOutcome(MessageSendResult.Failed), Retryable: true),
                >= HttpStatusCode.InternalServerError
                    => new SendAttempt(new MessageSendOutcome(MessageSendResult.Failed), Retryable: true),
                // Any other answer is the host's verdict on this message.
                _ => new SendAttempt(new MessageSendOutcome(MessageSendResult.Refused, string.IsNullOrWhiteSpace(body) ? response.ReasonPhrase : body), Retryable: false),
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            _logger.LogDebug("{Component} could not send {Message} to {Host}: {Error}", _options.Component, message.Message, _options.HostUrl, ex.Message);
            return new SendAttempt(new MessageSendOutcome(MessageSendResult.Failed), Retryable: true);
        }
    }

    private static string? RefusalIn(string body)
    {
        try
        {
            var dto = System.Text.Json.JsonSerializer.Deserialize<PulseIdentityRefusalDto>(body);
            return PulseIdentityRefusalReasons.IsKnown(dto.Reason ?? "") ? dto.Reason : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>Records a structured identity refusal found in <paramref name="text"/>, if there is one.</summary>
    private void NoteRefusal(string text)
    {
        if (!PulseIdentityContract.TryParseRefusal(text, out var reason))
            return;

        lock (_gate)
        {
            if (_identityRefusal?.Reason == reason)
                return;
            _identityRefusal = new PortalIdentityRefusal(reason, DateTime.UtcNow);
        }

        _logger.LogWarning("{Host} refused the identity of {Component} instance {InstanceId}: {Reason}",
            _options.HostUrl, _options.Component, _options.InstanceId, reason);
    }

    /// <summary>Doubling from one second, capped at five minutes.</summary>
    private static TimeSpan RetryDelay(int attempt)
        => TimeSpan.FromSeconds(Math.Min(MaxRetryDelay.TotalSeconds, Math.Pow(2, Math.Clamp(attempt - 1, 0, 16))));

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
        await _outbox.DisposeAsync().ConfigureAwait(false);
        _http.Dispose();
    }
}
