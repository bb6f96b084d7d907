using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Selravo.Core.API.HostSettings;
using Selravo.Core.Host;
using Selravo.Core.Logging;
using Selravo.Core.Plugins;
using Selravo.Core.Plugins.Abstractions;
using SourceContracts = Selravo.Explorer.Source.Abstractions.Interfaces;
using Selravo.Explorer.Migration.Sources;
using Selravo.Explorer.Validators;

namespace Selravo.Explorer.Services;

/// <summary>
/// Builds the per-source plugin context handed to each per-source
/// <see cref="Selravo.Explorer.Source.Abstractions.Interfaces.ISourcePollingService"/>.
/// Resolves the module's typed <see cref="Selravo.Explorer.Shared.SourceDetails"/> from
/// the source's config, threads the shared
/// <see cref="Selravo.Explorer.Source.Abstractions.Interfaces.IRealtimeDataBroadcaster"/>
/// and the app-wide shutdown token into a <see cref="SourcePluginContext"/>, and hands the
/// module a per-source <see cref="Selravo.Core.Logging.LogIdentity"/>-bound logger factory so
/// the plugin's logging carries the source's identity.
/// </summary>
internal sealed class SourcePluginContextFactory
{
    private readonly SourceConfigService _configService;
    private readonly SourceContracts.IRealtimeDataBroadcaster _broadcaster;
    private readonly IHostApplicationLifetime _appLifetime;
    private readonly PluginRuntimeStore _runtime;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IConfiguration? _configuration;

    public SourcePluginContextFactory(
        SourceConfigService configService,
        SourceContracts.IRealtimeDataBroadcaster broadcaster,
        IHostApplicationLifetime appLifetime,
        PluginRuntimeStore runtime,
        ILoggerFactory loggerFactory,
        IConfiguration? configuration = null)
    {
        _configService = configService;
        _broadcaster = broadcaster;
        _appLifetime = appLifetime;
        _runtime = runtime;
        _loggerFactory = loggerFactory;
        _configuration = configuration;
    }

    /// <summary>
    /// Creates the per-source context for the module + source pair. The
    /// <paramref name="module"/> argument supplies the static deserialization shape
    /// (<c>DetailsType</c>) for the per-source config; per-source instances
    /// (one <see cref="Selravo.Explorer.Source.Abstractions.Interfaces.ISourcePollingService"/>
    /// plus one <see cref="Selravo.Explorer.Source.Abstractions.Interfaces.ISourcePluginContext"/>
    /// per source) are created per-id, so a single module value can drive many contexts.
    /// </summary>
    public SourceContracts.ISourcePluginContext Create(SourceContracts.ISourcePluginModule module, string id)
    {
        // Fails fast: a source id without a record cannot get a context.
        SourceRecordView? record = _configService.GetSourceRecord(id)
            ?? throw new InvalidOperationException($"No source record found for id '{id}'.");

        // The log identity the per-source logger factory is bound to.
        IReadOnlyDictionary<string, string> logIdentity = _configService.BuildLogIdentity(id);

        JsonNode configJson = _configService.GetSourceConfigJson(id)
            ?? throw new InvalidOperationException(
                $"No source config record found for id '{id}' (type '{module.TypeName}').");

        // Reports connection auth-mode fields of the details type that cannot be read from
        // the config before the details are deserialized.
        ConnectionAuthModeFields.ReportUnreadable(
            configJson as JsonObject,
            ConnectionAuthModeFields.PathsOf(module.DetailsType),
            "sources.config",
            $"sources:{id}:config",
            _loggerFactory.CreateLogger<SourcePluginContextFactory>());

        // A config that does not deserialize into the module's DetailsType aborts creation instead
        // of handing the plugin null details.
        Selravo.Explorer.Shared.SourceDetails details = DeserializeDetails(module, configJson)
            ?? throw new InvalidOperationException(
                $"Source '{id}' config could not be deserialized into {module.DetailsType.Name}.");

        ILogger<SourcePluginContextFactory> bootLogger = _loggerFactory.CreateLogger<SourcePluginContextFactory>();
        // Both reporters write into the shared runtime store keyed by source id, and use the
        // factory's own logger rather than the identity-bound one.
        var health = new PluginHealthReporter(_runtime, id, bootLogger);
        // Connection reporter lets push-style sources report their transport state.
        var connection = new PluginConnectionReporter(_runtime, id, bootLogger);
        // Without configuration the context gets no host identity provider, and HostIdentity reads
        // null.
        Func<HostPulseIdentity?>? hostIdentity = _configuration is not null
            ? () => HostPulseIdentityFactory.FromConfiguration(_configuration)
            : null;
        // Look up the record at call time, not factory-construction time, so the context
        // reports the latest display name.
        return new SourcePluginContext(
            id: id,
            details: details,
            loggerFactory: LogIdentity.CreateBoundFactory(logIdentity),
            broadcaster: _broadcaster,
            applicationStopping: _appLifetime.ApplicationStopping,
            health: health,
            hostIdentity: hostIdentity,
            connection: connection,
            name: () => _configService.GetSourceRecord(id)?.Name);
    }

    private static Selravo.Explorer.Shared.SourceDetails? DeserializeDetails(
        SourceContracts.ISourcePluginModule module,
        JsonNode configJson)
    {
        // Polymorphic discriminator + validation lives in SourceDetailsDeserializer.
        return SourceDetailsDeserializer.TryDeserialize(configJson, module);
    }
}
