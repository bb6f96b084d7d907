using System.Linq;
using Selravo.Core.Certificates;
using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Addressing;

namespace Selravo.Core.Host;

/// <summary>
/// Endpoint defaults and certificate management for Core host processes.
/// </summary>
/// <remarks>
/// When certificate management is enabled and an HTTPS endpoint is configured, the certificate is
/// loaded from the certificate path and served through <see cref="SelravoCertificateReloadService"/>.
/// When a bootstrap Pulse address is configured, the certificate is synced from that Pulse
/// (<see cref="SelravoCertificateSyncService"/>).
/// </remarks>
public static class SelravoCertificateExtensions
{
    /// <summary>
    /// Pulse hub path used for certificate distribution.
    /// </summary>
    public const string PulseCertificateHubPath = "/api/subscribe";

    private const string HttpsEndpointSection = "Kestrel:Endpoints:Https";

    /// <summary>
    /// Returns <c>true</c> when certificate management is enabled and an HTTPS endpoint
    /// is configured.
    /// </summary>
    public static bool IsAutoManageEnabled(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // Switched off, or no HTTPS endpoint, means the host's certificate is not managed here.
        if (!PulseConnection.IsCertManagementEnabled(configuration))
        {
            return false;
        }

        return configuration.GetSection(HttpsEndpointSection).Exists();
    }

    /// <summary>
    /// Adds configuration overrides that blank every certificate key ignored
    /// by managed certificates.
    /// </summary>
    public static IConfigurationBuilder AddManagedCertificateOverride(
        this IConfigurationBuilder configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // Each ignored key maps to an empty string rather than being removed, because a
        // configuration key cannot be deleted, only overridden by a later source.
        return configuration.AddInMemoryCollection(
            SelravoCertificateManager.ManagedIgnoredCertificateKeys.Select(key =>
                new KeyValuePair<string, string?>(key, string.Empty)));
    }

    /// <summary>
    /// Wires Selravo certificate management: the reloadable certificate for Kestrel and,
    /// when a bootstrap Pulse address is configured, certificate sync from Pulse.
    /// </summary>
    /// <param name="builder">The builder for the web application.</param>
    /// <param name="certificatePath">Path to the selravo certificate.</param>
    /// <param name="componentName">
    /// Component identifier used to look up the bootstrap Pulse address.
    /// </param>
    /// <param name="settingsFilePath">
    /// The host's settings file; when given, a self-signed certificate is made at
    /// <paramref name="certificatePath"/> before it is first loaded, if none valid is there.
    /// </param>
    public static WebApplicationBuilder AddSelravoCertificateManagement(
        this WebApplicationBuilder builder,
        string certificatePath,
        string componentName = "Component",
        string? settingsFilePath = null)
    {
        ArgumentNullException.ThrowIfNull(builder);
        // Returns the builder unchanged when management is off, so calling this is harmless for
        // hosts without an HTTPS endpoint.
        if (!IsAutoManageEnabled(builder.Configuration)) return builder;
        
        // Blank overrides are added after earlier sources, so they win over any certificate path,
        // password or store settings, and Kestrel never loads a fixed certificate next to the
        // managed one.
        AddManagedCertificateOverride(builder.Configuration);
        
        builder.Services.AddSingleton<SelravoCertificateReloadService>(sp =>
        {
            var config = sp.GetRequiredService<IConfiguration>();
            // The password location is resolved from the final service configuration, which
            // already includes the blank overrides added above.
            var password = SelravoCertificateStore.ResolvePasswordPath(certificatePath, config);
            if (settingsFilePath is not null)
                SelravoCertificateManager.EnsureValidCertificateExists(
                    config, sp.GetRequiredService<ILoggerFactory>(), certificatePath, settingsFilePath, componentName);
            var reloadService = new SelravoCertificateReloadService(sp.GetRequiredService<ILoggerFactory>());
            reloadService.Initialize(certificatePath, password);

            return reloadService;
        });
        
        // The selector runs per TLS handshake and resolves the singleton then, so a certificate
        // swapped into the reload service is served on the next connection without restarting
        // Kestrel. The first handshake builds the service and loads the certificate file.
        builder.WebHost.ConfigureKestrel(options => options.ConfigureHttpsDefaults(httpsOptions =>
            httpsOptions.ServerCertificateSelector = (context, host) =>
                options.ApplicationServices.GetRequiredService<SelravoCertificateReloadService>().GetCertificate()));

        // Sync is wired only when a Pulse address is configured; without one the certificate still
        // reloads, but nothing pushes new ones.
        if (TryReadPulseAddress(builder.Configuration, componentName, out var pulseAddress))
        {
            // Certificate sync needs Pulse authentication.
            if (!PulseConnection.IsAuthEnabled(builder.Configuration))
            {
                // With auth off no sync service is registered; a hosted notice logs the conflict
                // once at startup instead of failing the host.
                builder.Services.AddHostedService(sp => new CertificateSyncNeedsAuthNotice(
                    sp.GetRequiredService<ILoggerFactory>()
                      .CreateLogger(typeof(SelravoCertificateExtensions).FullName!)));
            }
            else
            {
                // The hub URL is built once at registration, so a later change to the Pulse
                // address needs a restart.
                var pulseHubUrl = pulseAddress!.UrlWithPath(PulseCertificateHubPath);
                builder.Services.AddHostedService(sp => new CertificateSyncHostedService(
                    pulseHubUrl, 
                    sp.GetRequiredService<IConfiguration>(),
                    sp.GetRequiredService<ILoggerFactory>(),
                    certificatePath, 
                    componentName,
                    sp.GetRequiredService<SelravoCertificateReloadService>()));   
            }
        }
        
        return builder;
    }

    private static bool TryReadPulseAddress(
        IConfiguration configuration,
        string componentName,
        out ComponentAddress? address)
    {
        PulseConnection pulse = PulseConnection.FromConfiguration(configuration, componentName);
        // The address is null whenever the method returns false, so callers may rely on it only
        // after a true result.
        address = pulse.AddressIsConfigured ? pulse.Address : null;

        return pulse.AddressIsConfigured;
    }

    /// <summary>
    /// Creates the sync service at host start and holds it so it is disposed with the container.
    /// </summary>
    internal sealed class CertificateSyncHostedService : IHostedService, IAsyncDisposable
    {
        private readonly IConfiguration _configuration;
        private readonly ILoggerFactory _loggerFactory;
        private readonly SelravoCertificateReloadService _reloadService;

        private SelravoCertificateSyncService? _syncService;
        
        public CertificateSyncHostedService(
            string pulseHubUrl,
            IConfiguration configuration,
            ILoggerFactory loggerFactory,
            string certificatePath,
            string componentName,
            SelravoCertificateReloadService reloadService)
        {
            PulseHubUrl = pulseHubUrl;
            _configuration = configuration;
            _loggerFactory = loggerFactory;
            CertificatePath = certificatePath;
            ComponentName = componentName;
            _reloadService = reloadService;
        }
        
        public string PulseHubUrl { get; }
        
        public string CertificatePath { get; }
        
        public string ComponentName { get; }
        
        /// <summary>
        /// Startup waits for the sync service to be created; an exception here stops the host from
        /// starting.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken)
            => _syncService = await SelravoCertificateSyncService.CreateAsync(
                PulseHubUrl,
                _configuration,
                _loggerFactory,
                CertificatePath,
                ComponentName,
                _reloadService);

        /// <summary>
        /// Nothing is stopped here; the sync service lives until the container disposes this
        /// object.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public async ValueTask DisposeAsync()
        {
            // The sync service is null if start never ran or failed, so disposal skips it.
            if (_syncService != null) await _syncService.DisposeAsync();
        }
    }

    internal sealed class CertificateSyncNeedsAuthNotice(ILogger logger) : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken)
        {
            logger.LogWarning(
                "{CertKey} is on but {AuthKey} is off, so this host keeps its self-signed certificate. " +
                "Certificate management needs Pulse authentication: turn auth on, or set {CertKey} to false",
                "Pulse:Cert:Enabled",
                "Pulse:Auth:Enabled",
                "Pulse:Cert:Enabled");
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
