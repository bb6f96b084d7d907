using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace Selravo.Core.Host;

/// <summary>
/// Wires <see cref="LocalTicketStore"/> into a Selravo host's cookie
/// authentication pipeline and registers the expired-ticket sweeper
/// when the tickets directory is writable.
/// </summary>
public static class SelravoTicketStoreExtensions
{
    /// <summary>Subfolder of the certificates directory where the
    /// ticket files are stored.</summary>
    public const string TicketsSubfolder = "AuthenticationTickets";

    /// <summary>
    /// Registers the ticket store as a singleton <see cref="ITicketStore"/>,
    /// installs it into the named cookie scheme's
    /// <see cref="CookieAuthenticationOptions.SessionStore"/>, and — when
    /// the tickets directory is writable — registers
    /// <see cref="TicketSweepService"/>. Call this before <c>builder.Build()</c>.
    /// </summary>
    /// <param name="builder">The host's <see cref="WebApplicationBuilder"/>.</param>
    /// <param name="certificatesPath">
    /// The host's resolved machine-wide certificates directory. The
    /// <see cref="TicketsSubfolder"/> is used under it.
    /// </param>
    /// <param name="componentName">
    /// The host's component name (e.g. "CertificateStore", "CertificateIssuer",
    /// "WebUI"). Drives the DataProtection purpose string
    /// (<c>Selravo.{componentName}.TicketStore</c>), which must stay stable
    /// across restarts so previously protected ticket bytes still decrypt.
    /// </param>
    /// <param name="cookieScheme">The cookie auth scheme name to install the
    /// store against.</param>
    public static WebApplicationBuilder AddSelravoTicketStore(
        this WebApplicationBuilder builder,
        string certificatesPath,
        string componentName,
        string cookieScheme)
    {
        // Checked here too so the public entry point throws before the internal overload is
        // reached.
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentException.ThrowIfNullOrWhiteSpace(certificatesPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(componentName);
        ArgumentException.ThrowIfNullOrWhiteSpace(cookieScheme);

        // The public path always probes the real directory.
        return builder.AddSelravoTicketStore(
            certificatesPath,
            componentName,
            cookieScheme,
            probeWritable: SecretDirectoryProbe.EnsureWritable);
    }

    /// <summary>Internal seam exposing the directory-state probe so tests can
    /// exercise the writable and read-only branches without touching the
    /// live <see cref="SecretDirectoryProbe"/>.</summary>
    internal static WebApplicationBuilder AddSelravoTicketStore(
        this WebApplicationBuilder builder,
        string certificatesPath,
        string componentName,
        string cookieScheme,
        Func<string, bool> probeWritable)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentException.ThrowIfNullOrWhiteSpace(certificatesPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(componentName);
        ArgumentException.ThrowIfNullOrWhiteSpace(cookieScheme);
        ArgumentNullException.ThrowIfNull(probeWritable);

        // The store and sweeper both receive this path, so they always work on the same folder.
        var ticketsPath = Path.Combine(certificatesPath, TicketsSubfolder);

        // Disk-absent mode decision: when the tickets directory is unwritable,
        // fall through to in-memory ticket storage. The sweep service is then
        // skipped and a startup warning logs so the operator sees the degraded
        // mode. Sessions are not persisted across a process restart in that
        // mode; the next service start re-runs this probe.
        var writable = probeWritable(ticketsPath);

        // Registers IMemoryCache unless the host already has.
        builder.Services.AddMemoryCache();

        // Singleton, so every request shares one cache view and one protector.
        builder.Services.AddSingleton<ITicketStore>(sp => new LocalTicketStore(
            ticketsPath: ticketsPath,
            protector: sp.GetRequiredService<IDataProtectionProvider>()
                .CreateProtector("Selravo." + componentName + ".TicketStore"),
            cache: sp.GetRequiredService<IMemoryCache>(),
            logger: sp.GetRequiredService<ILogger<LocalTicketStore>>(),
            persistToDisk: writable));

        // Configured post-options so it survives any Configure(...) the host
        // applies after this extension runs.
        builder.Services.AddSingleton<IPostConfigureOptions<CookieAuthenticationOptions>>(
            sp => new TicketStoreCookieConfigurer(
                cookieScheme,
                sp.GetRequiredService<ITicketStore>()));

        // The sweeper exists only with disk persistence, matching when the store writes files.
        if (writable)
        {
            // Background sweep deletes expired ticket files. Runs once on
            // startup and every 30 minutes thereafter — see TicketSweepService
            // XML docs for the schedule. Skipped in disk-absent mode: there is
            // nothing to sweep.
            builder.Services.AddHostedService(sp => new TicketSweepService(
                ticketsPath: ticketsPath,
                logger: sp.GetRequiredService<ILogger<TicketSweepService>>()));
        }
        else
        {
            // One-line startup warning so the operator sees the degraded mode.
            var warningText =
                $"Authentication ticket store directory is not writable ({ticketsPath}); " +
                $"tickets will be held in memory only and sessions will not survive a restart. " +
                $"This is the same read-only-Certificates condition that disables Data Protection " +
                $"key rotation — see the Data Protection warning.";
            // Registered as a hosted service so the warning is logged through the app's logging at
            // startup.
            RegisterDegradeWarning(builder, warningText);
        }

        return builder;
    }

    /// <summary>
    /// Registers a one-shot <c>IHostedService</c> that logs the supplied warning
    /// at startup.
    /// </summary>
    private static void RegisterDegradeWarning(WebApplicationBuilder builder, string warningText)
    {
        // AddSingleton rather than AddHostedService, so several calls each add their own warning
        // service.
        builder.Services.AddSingleton<Microsoft.Extensions.Hosting.IHostedService>(sp =>
            new TicketStoreDegradeLogService(
                warningText: warningText,
                logger: sp.GetRequiredService<ILogger<TicketStoreDegradeLogService>>()));
    }

    /// <summary>
    /// <see cref="IPostConfigureOptions{TOptions}"/> that injects the
    /// Selravo <see cref="ITicketStore"/> into the named cookie scheme's
    /// <see cref="CookieAuthenticationOptions.SessionStore"/> once the host
    /// has finished configuring the scheme.
    /// </summary>
    internal sealed class TicketStoreCookieConfigurer : IPostConfigureOptions<CookieAuthenticationOptions>
    {
        private readonly string _cookieScheme;
        private readonly ITicketStore _ticketStore;

        public TicketStoreCookieConfigurer(string cookieScheme, ITicketStore ticketStore)
        {
            _cookieScheme = cookieScheme;
            _ticketStore = ticketStore;
        }

        public void PostConfigure(string? name, CookieAuthenticationOptions options)
        {
            // Post-configure runs for every named cookie scheme; only the configured scheme gets
            // the store.
            if (name == _cookieScheme)
            {
                // Setting SessionStore makes the cookie carry only the ticket key instead of the
                // whole ticket.
                options.SessionStore = _ticketStore;
            }
        }
    }

    /// <summary>
    /// <see cref="Microsoft.Extensions.Hosting.IHostedService"/> that logs a static
    /// warning at startup. Exposes the text as <see cref="WarningText"/>.
    /// </summary>
    internal sealed class TicketStoreDegradeLogService : Microsoft.Extensions.Hosting.IHostedService
    {
        private readonly ILogger<TicketStoreDegradeLogService> _logger;

        public TicketStoreDegradeLogService(string warningText, ILogger<TicketStoreDegradeLogService> logger)
        {
            _logger = logger;
            WarningText = warningText;
        }

        public string WarningText { get; }

        /// <summary>
        /// Logs once per host start and does nothing on stop.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogWarning(
                "Authentication ticket store: {Message}",
                WarningText);
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
