using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Selravo.Core.Certificates;

namespace Selravo.Core.Host;

/// <summary>
/// Extension methods that pick one of three Data Protection setups from a single writability probe
/// of the keys directory, taken once when the builder is configured.
/// </summary>
public static class SelravoDataProtectionExtensions
{
    /// <summary>
    /// Keys live in this folder beneath the certificates path, so keys share the certificates mount
    /// and its writability.
    /// </summary>
    public const string KeysSubfolder = "DataProtection-Keys";

    /// <summary>
    /// Configures Data Protection from mounted storage rather than the running user's profile,
    /// and degrades stepwise when that storage is not writable:
    /// writable - persist keys and keep rotating them; read-only with keys present - keep
    /// using those keys, log the condition, and disable key generation; read-only with no keys -
    /// framework defaults, which do not survive a restart.
    /// </summary>
    public static WebApplicationBuilder AddSelravoDataProtection(
        this WebApplicationBuilder builder,
        string certificatesPath,
        string componentName) =>
        builder.AddSelravoDataProtection(certificatesPath, componentName,
            SecretDirectoryProbe.EnsureWritable);

    /// <summary>
    /// Overload that takes the writability probe and the container flag explicitly.
    /// null for <paramref name="runningInContainer"/> defers to CertificateNames.IsRunningInContainer.
    /// </summary>
    internal static WebApplicationBuilder AddSelravoDataProtection(
        this WebApplicationBuilder builder,
        string certificatesPath,
        string componentName,
        Func<string, bool> probeWritable,
        bool? runningInContainer = null)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentException.ThrowIfNullOrWhiteSpace(certificatesPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(componentName);
        ArgumentNullException.ThrowIfNull(probeWritable);

        // Example: certificatesPath "/data/Certificates" gives
        // "/data/Certificates/DataProtection-Keys".
        var keysPath = Path.Combine(certificatesPath, KeysSubfolder);
        // The probe may create the directory as a side effect, so the existence check in the
        // read-only branch sees its result.
        var writable = probeWritable(keysPath);

        // The application name isolates keys per component: payloads protected under one
        // componentName cannot be unprotected under another, even from the same key directory.
        var dataProtection = builder.Services.AddDataProtection()
            .SetApplicationName(componentName);

        if (writable)
        {
            dataProtection.PersistKeysToFileSystem(new DirectoryInfo(keysPath));
            if (OperatingSystem.IsWindows())
            {
                // DPAPI-protect the keyring at rest. On other platforms the persisted keys are
                // protected only by the directory's file permissions.
                dataProtection.ProtectKeysWithDpapi(protectToLocalMachine: true);
            }
        }
        else if (Directory.Exists(keysPath)
                 && Directory.EnumerateFiles(keysPath, "key-*.xml").Any())
        {
            // Read-only with keys present: keep using the existing keys from the directory.
            dataProtection.PersistKeysToFileSystem(new DirectoryInfo(keysPath));
            // Must match the writable branch so keys written there with DPAPI can still be read
            // back in read-only mode.
            if (OperatingSystem.IsWindows())
            {
                dataProtection.ProtectKeysWithDpapi(protectToLocalMachine: true);
            }

            // New keys could not be persisted here, so none are generated.
            dataProtection.DisableAutomaticKeyGeneration();

            // Only files matching key-*.xml count as present keys; a directory holding only other
            // files falls through to the defaults branch.
            var warning = $"Data Protection keyring directory is read-only ({keysPath}). Existing keys will be "
                          + "used but rotation is disabled; when the newest key expires, issuing new sessions "
                          + "will fail until the directory becomes writable or keys are refreshed.";
            // Logging is deferred to a hosted service because no logger exists while the builder
            // is being configured.
            RegisterDegradeWarning(builder, warning, LogLevel.Warning);
        }
        else
        {
            // Nothing usable: the host runs on framework defaults. In a container this is a
            // deployment fault and logged as an error; elsewhere it is a warning.
            var fallbackWarning = $"Data Protection keyring could not be persisted under {keysPath} "
                                  + "(path is not writable or does not exist). Sessions will not survive a restart. "
                                  + "Keyring is using framework defaults.";
            // An explicit flag wins over the detected container state, so callers can force either
            // log level.
            var inContainer = runningInContainer ?? CertificateNames.IsRunningInContainer;
            if (inContainer)
            {
                fallbackWarning += $" In a container this is a deployment fault: mount a writable volume for the Certificates "
                                   + $"directory ({certificatesPath}) owned by the user this host runs as (uid 1654 in the shipped "
                                   + "images), or chown the existing one.";
            }
            // Each degrade path registers exactly one hosted service, and the writable path
            // registers none.
            RegisterDegradeWarning(builder, fallbackWarning, inContainer ? LogLevel.Error : LogLevel.Warning);
        }

        return builder;
    }

    /// <summary>
    /// Registered as an additional IHostedService, so it runs alongside other hosted services at
    /// startup rather than replacing them.
    /// </summary>
    private static void RegisterDegradeWarning(WebApplicationBuilder builder, string warningText, LogLevel level) =>
        builder.Services.AddSingleton<IHostedService>(sp => new DataProtectionDegradeLogService(
            warningText,
            level,
            sp.GetRequiredService<ILogger<DataProtectionDegradeLogService>>()));

    /// <summary>
    /// Carries the text and level as public properties so the chosen branch can be inspected after
    /// registration.
    /// </summary>
    internal sealed class DataProtectionDegradeLogService : IHostedService
    {
        private readonly ILogger<DataProtectionDegradeLogService> _logger;

        public DataProtectionDegradeLogService(
            string warningText,
            LogLevel level,
            ILogger<DataProtectionDegradeLogService> logger)
        {
            _logger = logger;
            WarningText = warningText;
            Level = level;
        }

        public string WarningText { get; }

        public LogLevel Level { get; }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Logs once at start; the structured Message placeholder keeps the path inside the
            // text rather than in the template.
            _logger.Log(Level, "Data Protection: {Message}", WarningText);
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
