/*
 * Keeps a component's client certificate file current by calling
 * SelravoCertificateManager.SyncFromPulseAsync and then the optional reload service whenever a
 * sync succeeds. A sync is triggered by a hub notification, a SignalR automatic reconnect, or a
 * configuration reload that changes the client secret or the certificate-name settings.
 * CreateAsync builds the instance and starts the hub connection; if that fails, or SignalR later
 * closes the connection, ReconnectLoopAsync keeps retrying with longer waits. The _isDisposed
 * flag, _disposeCts and _reconnectTask are shared by these paths so that DisposeAsync can stop
 * them in order.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using System.Net.Http;

namespace Selravo.Core.Certificates;

/// <summary>
/// Keeps a component's client certificate in sync with Pulse at runtime: re-fetches and reloads the
/// certificate whenever Pulse rotates certificates (a <c>CertificateNotification</c>) or the hub
/// connection is re-established.
/// </summary>
public sealed class SelravoCertificateSyncService : IAsyncDisposable
{
  private const string Component = "Certificate Sync";
  private readonly HubConnection _hubConnection;
  private readonly IConfiguration _configuration;
  private readonly ILoggerFactory _loggerFactory;
  private readonly string _certificatePath;
  private readonly SelravoCertificateReloadService? _reloadService;
  private readonly ILogger _logger;
  private bool _isDisposed;
  private Task? _reconnectTask;
  private readonly IDisposable? _secretWatch;
  private string? _lastClientSecret;
  private string? _lastNames;
  private readonly string _componentName;

  /// <summary>
  /// Waits for the manual reconnect loop, indexed by attempt and clamped to the last entry:
  /// attempts 0 to 4 wait 10, 30, 120, 300 and 600 seconds, and attempt 7 uses min(7, 4) = 4, so
  /// 600 seconds.
  /// </summary>
  private static readonly TimeSpan[] RetryDelays =
  [
    TimeSpan.FromSeconds(10),
    TimeSpan.FromSeconds(30),
    TimeSpan.FromSeconds(120),
    TimeSpan.FromSeconds(300),
    TimeSpan.FromSeconds(600)
  ];

  /// <summary>
  /// Cancelled by DisposeAsync to break the reconnect loop's delay and its StartAsync call.
  /// </summary>
  private readonly CancellationTokenSource _disposeCts = new();

  private SelravoCertificateSyncService(
        string pulseHubUrl,
        IConfiguration configuration,
        ILoggerFactory loggerFactory,
        string certificatePath,
    string componentName = "Component",
    SelravoCertificateReloadService? reloadService = null)
  {
    _configuration = configuration;
    _loggerFactory = loggerFactory;
    _certificatePath = certificatePath;
    _componentName = componentName;
    _reloadService = reloadService;
    _logger = loggerFactory.CreateLogger<SelravoCertificateSyncService>();

    // When the certificate path has no directory part, the temp directory is used instead.
    var certDirectory = Path.GetDirectoryName(certificatePath) ?? Path.GetTempPath();
    var trust = new PulseServerTrust(certDirectory, _logger);

    // SignalR's built-in reconnects try after 0, 2, 5 and 10 seconds; once those fail, Closed
    // fires with an error and OnClosedAsync hands over to the slower manual loop.
    _hubConnection = new HubConnectionBuilder()
        .WithUrl(pulseHubUrl, options =>
        {
          // Trust Pulse's own server certificate for the sync connection.
          options.HttpMessageHandlerFactory = _ => trust.CreateHandler();
        })
        .WithAutomaticReconnect(
        [
          TimeSpan.Zero,
          TimeSpan.FromSeconds(2),
          TimeSpan.FromSeconds(5),
          TimeSpan.FromSeconds(10)
        ])
        .Build();

    _hubConnection.On<string>("CertificateNotification", OnCertificateNotificationAsync);
    _hubConnection.Reconnected += OnReconnectedAsync;
    _hubConnection.Closed += OnClosedAsync;

    // Re-run the sync whenever the client secret changes (reloadOnChange), so a secret that lands
    // after startup is picked up without a restart.
    _lastClientSecret = configuration["Pulse:Auth:ClientSecret"];
    // Same for the certificate names, so a changed name list is picked up without a restart.
    _lastNames = NamesFingerprint(configuration);
    // The baselines above are captured before subscribing, so the first reload compares against
    // the startup values; OnChange re-registers on each new reload token.
    _secretWatch = ChangeToken.OnChange(
        configuration.GetReloadToken,
        OnConfigurationReloaded);
  }

  public static async Task<SelravoCertificateSyncService> CreateAsync(
        string pulseHubUrl,
        IConfiguration configuration,
        ILoggerFactory loggerFactory,
        string certificatePath,
    string componentName = "Component",
    SelravoCertificateReloadService? reloadService = null,
        CancellationToken cancellationToken = default)
  {
    var service = new SelravoCertificateSyncService(
        pulseHubUrl, configuration, loggerFactory, certificatePath, componentName, reloadService);

    try
    {
      await service._hubConnection.StartAsync(cancellationToken);
    }
    catch (Exception ex)
    {
      // Don't block startup — Pulse may come up after this service, so keep retrying in the background.
      service._logger.LogWarning(ex, "{Component} initial connection failed, will retry in background: {Exception}", Component, ex.Message);
      // The service is still returned, and the loop task is stored so DisposeAsync can await it.
      service._reconnectTask = service.ReconnectLoopAsync();
    }

    return service;
  }

  /// <summary>
  /// The thumbprint is not used; every notification syncs whatever Pulse currently has. The reload
  /// runs only when the sync reports success, and exceptions are logged so the hub callback never
  /// faults.
  /// </summary>
  private async Task OnCertificateNotificationAsync(string thumbprint)
  {
    try
    {
      if (await SelravoCertificateManager.SyncFromPulseAsync(_configuration, _loggerFactory, _certificatePath, _componentName))
      {
        _reloadService?.Reload();
      }
      else
      {
        _logger.LogWarning("{Component} failed to sync {Type} from Pulse", Component, "certificate");
      }
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "{Component} error syncing {Type} from Pulse: {Exception}", Component, "certificate", ex.Message);
    }
  }

  /// <summary>
  /// True when the client secret changed to a non-blank value. Clearing it or an unchanged value
  /// must not re-queue a sync.
  /// </summary>
  public static bool ShouldResyncForSecretChange(string? previousSecret, string? currentSecret)
      => !string.IsNullOrWhiteSpace(currentSecret) && !string.Equals(previousSecret, currentSecret);

  /// <summary>
  /// A stable fingerprint of the cert-name params — the configured <c>Pulse:Cert:Names</c> list and
  /// the <c>Pulse:Cert:AutoNames</c> flag — so the config watcher re-syncs only on a real change.
  /// </summary>
  public static string NamesFingerprint(IConfiguration configuration)
  {
    // Names are joined in order, so reordering the list also changes the fingerprint; for ["a",
    // "b"] it becomes "a\nb|" followed by the auto-names value.
    var names = string.Join('\n', CertificateNames.ReadConfigured(configuration, "Pulse:Cert:Names"));
    var autoNames = CertificateNames.ReadAutoNames(configuration, "Pulse:Cert:AutoNames");
    return $"{names}|{autoNames}";
  }

  private void OnConfigurationReloaded()
  {
    if (_isDisposed)
    {
      return;
    }

    var current = _configuration["Pulse:Auth:ClientSecret"];
    // Both baselines are exchanged before any check, so each is updated even when only one branch
    // fires, and a concurrent reload sees the value this one stored.
    var previous = Interlocked.Exchange(ref _lastClientSecret, current);

    var fingerprint = NamesFingerprint(_configuration);
    var previousFingerprint = Interlocked.Exchange(ref _lastNames, fingerprint);

    // A secret change takes precedence; when the names changed at the same time, the single sync
    // covers both. Clearing the secret updates the baseline without a sync.
    if (ShouldResyncForSecretChange(previous, current))
    {
      _logger.LogInformation(
          "{Component} client secret changed; retrying the certificate sync", Component);
    }
    else if (!string.Equals(previousFingerprint, fingerprint, StringComparison.Ordinal))
    {
      _logger.LogInformation(
          "{Component} certificate names changed; re-running the certificate sync", Component);
    }
    else
    {
      return;
    }

    // Empty thumbprint: no specific cert, just sync what's current.
    _ = OnCertificateNotificationAsync(string.Empty);
  }

  /// <summary>
  /// Unlike the notification path, a sync that returns false is not logged here.
  /// </summary>
  private async Task OnReconnectedAsync(string? connectionId)
  {
    try
    {
      if (await SelravoCertificateManager.SyncFromPulseAsync(_configuration, _loggerFactory, _certificatePath, _componentName))
      {
        _reloadService?.Reload();
      }
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "{Component} error syncing {Type} on reconnect: {Exception}", Component, "certificate", ex.Message);
    }
  }

  private async Task OnClosedAsync(Exception? error)
  {
    // Closed also fires when DisposeAsync disposes the connection; this check stops a new loop
    // from starting at that point.
    if (_isDisposed)
    {
      return;
    }

    if (error != null)
    {
      _logger.LogWarning(error, "{Component} connection closed after retry attempts exhausted, starting manual reconnect", Component);
    }

    // A null error (closed without a fault) starts the loop as well. The task is stored rather
    // than awaited, so the handler returns at once.
    _reconnectTask = ReconnectLoopAsync();
    await Task.CompletedTask;
  }

  private async Task ReconnectLoopAsync()
  {
    var attemptCount = 0;

    while (!_isDisposed && !_disposeCts.Token.IsCancellationRequested)
    {
      try
      {
        if (_hubConnection.State == HubConnectionState.Connected)
        {
          _logger.LogDebug("{Component} already connected, exiting reconnect loop", Component);
          return;
        }

        // attemptCount is incremented before the wait, so a failure is logged with a count
        // starting at 1.
        var delayIndex = Math.Min(attemptCount, RetryDelays.Length - 1);
        var delay = RetryDelays[delayIndex];
        attemptCount++;

        await Task.Delay(delay, _disposeCts.Token);

        // StartAsync is called only when the connection is Disconnected; in any other state the
        // loop goes on to the next, longer wait.
        if (_hubConnection.State == HubConnectionState.Disconnected)
        {
          await _hubConnection.StartAsync(_disposeCts.Token);
          attemptCount = 0; // Reset on successful connection
          return;
        }
      }
      catch (OperationCanceledException)
      {
        // Cancellation from DisposeAsync ends the loop quietly.
        return;
      }
      catch (Exception ex)
      {
        _logger.LogWarning(ex, "{Component} reconnect attempt {Attempt} failed: {Exception}", Component, attemptCount, ex.Message);
      }
    }
  }

  public async ValueTask DisposeAsync()
  {
    if (_isDisposed)
    {
      return;
    }

    // The flag is set before cancelling so the config watcher, Closed handler and loop stop
    // starting new work.
    _isDisposed = true;
    _disposeCts.Cancel();

    if (_reconnectTask != null)
    {
      try
      {
        // The loop is awaited before the connection is disposed, so it cannot call StartAsync on a
        // disposed connection.
        await _reconnectTask;
      }
      catch (OperationCanceledException)
      {
      }
    }

    // The token source is disposed last because the loop and StartAsync use its token until they
    // have finished.
    _secretWatch?.Dispose();
    await _hubConnection.DisposeAsync();
    _disposeCts.Dispose();
  }
}
