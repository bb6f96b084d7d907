using System.IO;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Core.Configuration;

namespace Selravo.Core.API.PulseSetup;

/// <summary>
/// The onboarding wizard's work: reads where this host's Pulse client stands, and proves a client
/// secret against Pulse before writing it into the host's settings file.
/// </summary>
public sealed class PulseClientSetup(
    IConfiguration configuration,
    string product,
    string settingsFilePath,
    PulseClientProbe probe,
    ILogger logger)
{
    /// <summary>The environment value the Service Starter gives its children (see StarterContract).</summary>
    private const string StarterParentEnvVar = "SELRAVO_PARENT";
    private const string StarterParentValue = "Starter";

    /// <summary>Asks Pulse, with the live settings, whether it accepts this host's client.</summary>
    public async Task<PulseClientStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        var live = PulseConnection.FromConfiguration(configuration, product);
        var over = FindOverride();
        var asked = await probe.ProbeAsync(live.TokenEndpoint, live.ClientId, live.ClientSecret, cancellationToken)
            .ConfigureAwait(false);
        return asked with
        {
            ClientId = live.ClientId,
            PulseUrl = live.BaseUrl,
            Override = over,
            SecretConfigured = !string.IsNullOrEmpty(live.ClientSecret),
            CanApply = over is null,
        };
    }

    /// <summary>
    /// Writes <paramref name="secret"/> into the settings file once Pulse has accepted it. A secret
    /// set by another source, a Pulse that cannot be asked, or a file that cannot be written
    /// leaves the file as it was.
    /// </summary>
    public async Task<PulseClientApplyResult> ApplyAsync(string secret, CancellationToken cancellationToken)
    {
        var over = FindOverride();
        if (over is not null)
        {
            return new PulseClientApplyResult(
                PulseClientApplyOutcome.NotAllowed,
                over.Kind == PulseClientOverrideKind.SettingsFileNotLoaded
                    ? $"This host did not load {settingsFilePath}, so a secret saved there would not take effect."
                    : $"'{over.Key}' is set by {Describe(over.Kind)}, which overrides the settings file. Change it there.",
                await GetStatusAsync(cancellationToken).ConfigureAwait(false));
        }

        var live = PulseConnection.FromConfiguration(configuration, product);
        var proof = await probe.ProbeAsync(live.TokenEndpoint, live.ClientId, secret, cancellationToken)
            .ConfigureAwait(false);
        if (proof.State != PulseClientState.Ok)
        {
            return new PulseClientApplyResult(
                proof.State == PulseClientState.Rejected ? PulseClientApplyOutcome.Refused : PulseClientApplyOutcome.NotAllowed,
                proof.State == PulseClientState.Rejected ? proof.Message : proof.Message + " The secret was not saved.",
                await GetStatusAsync(cancellationToken).ConfigureAwait(false));
        }

        try
        {
            var text = File.Exists(settingsFilePath) ? File.ReadAllText(settingsFilePath) : "{}";
            var patched = JsonTextPatch.SetValue(text, PulseConnection.ClientSecretKey.Split(':'), JsonValue.Create(secret));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(settingsFilePath))!);
            ConfigFileWriter.WriteAtomic(
                settingsFilePath,
                patched,
                onContention: ex => logger.LogWarning(ex, "settings.config write contended; retrying."));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Pulse accepted the client secret, but {Path} could not be written.", settingsFilePath);
            return new PulseClientApplyResult(
                PulseClientApplyOutcome.NotAllowed,
                $"Pulse accepted the secret, but {settingsFilePath} could not be written: {ex.Message}",
                await GetStatusAsync(cancellationToken).ConfigureAwait(false));
        }

        (configuration as IConfigurationRoot)?.Reload();
        logger.LogInformation("Pulse accepted client '{ClientId}'; its secret was saved to {Path}.", live.ClientId, settingsFilePath);
        return new PulseClientApplyResult(
            PulseClientApplyOutcome.Applied,
            null,
            await GetStatusAsync(cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// The source the client secret is read from when that is not the settings file; null when the
    /// settings file supplies it, or supplies the default.
    /// </summary>
    private PulseClientOverride? FindOverride()
    {
        if (configuration is not IConfigurationRoot root)
        {
            return null;
        }

        const string key = PulseConnection.ClientSecretKey;
        var settingsFile = Path.GetFullPath(settingsFilePath);

        // The last provider that carries the key is the one its value comes from.
        foreach (var provider in root.Providers.Reverse())
        {
            if (!provider.TryGet(key, out _))
            {
                continue;
            }

            if (IsFile(provider, settingsFile))
            {
                return null;
            }

            var starterChild = Environment.GetEnvironmentVariable(StarterParentEnvVar) == StarterParentValue;
            var kind = ConfigurationOriginResolver.Resolve(root, key, starterChild).Kind switch
            {
                ConfigurationOriginKind.Environment => PulseClientOverrideKind.EnvironmentVariable,
                ConfigurationOriginKind.CommandLine => PulseClientOverrideKind.CommandLine,
                ConfigurationOriginKind.ServiceStarter => PulseClientOverrideKind.ServiceStarter,
                _ => PulseClientOverrideKind.OtherSource,
            };
            return new PulseClientOverride(kind, key);
        }

        return root.Providers.Any(p => IsFile(p, settingsFile))
            ? null
            : new PulseClientOverride(PulseClientOverrideKind.SettingsFileNotLoaded, key);
    }

    private static bool IsFile(IConfigurationProvider provider, string fullPath)
        => provider is FileConfigurationProvider file
           && file.Source.FileProvider?.GetFileInfo(file.Source.Path ?? "").PhysicalPath is { } physical
           && string.Equals(
               Path.GetFullPath(physical),
               fullPath,
               OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    private static string Describe(PulseClientOverrideKind kind) => kind switch
    {
        PulseClientOverrideKind.ServiceStarter => "the Service Starter",
        PulseClientOverrideKind.EnvironmentVariable => "an environment variable",
        PulseClientOverrideKind.CommandLine => "the command line",
        _ => "another configuration source",
    };
}
