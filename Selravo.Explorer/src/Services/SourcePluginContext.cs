/*
 * Hands one source's plugin its id, typed details, logger factory, broadcaster and shutdown token,
 * all fixed at construction. Host identity and display name are re-read through delegates on every
 * access, and a null, empty or whitespace name comes back as null. Missing health and connection
 * reporters fall back to shared null reporters.
 */
using System;
using System.Threading;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Selravo.Core.Host;
using Selravo.Core.Logging;
using Selravo.Core.Plugins;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Explorer.Shared;
using Selravo.Explorer.Source.Abstractions.Interfaces;

namespace Selravo.Explorer.Services;

/// <summary>
/// Concrete per-source plugin context. Every per-source plugin in the host - shipped or
/// third-party - receives an instance of this class.
/// </summary>
internal sealed class SourcePluginContext(
    string id,
    SourceDetails details,
    ILoggerFactory loggerFactory,
    IRealtimeDataBroadcaster broadcaster,
    CancellationToken applicationStopping,
    IPluginHealthReporter? health = null,
    Func<HostPulseIdentity?>? hostIdentity = null,
    IPluginConnectionReporter? connection = null,
    Func<string?>? name = null)
    : ISourcePluginContext, IPluginContext
{
    public string Id { get; } = id;

    public SourceDetails Details { get; } = details;

    /// <summary>
    /// Stored as given; the factory passes one bound to the source's log identity.
    /// </summary>
    public ILoggerFactory LoggerFactory { get; } = loggerFactory;

    public IRealtimeDataBroadcaster Broadcaster { get; } = broadcaster;

    /// <summary>
    /// Fixed at construction; the factory supplies the host's stopping token, cancelled when
    /// shutdown begins.
    /// </summary>
    public CancellationToken ApplicationStopping { get; } = applicationStopping;

    /// <inheritdoc />
    public HostPulseIdentity? HostIdentity => hostIdentity?.Invoke();

    /// <inheritdoc />
    public string? Name => name?.Invoke() is { } n && string.IsNullOrWhiteSpace(n) is false
        ? n
        : null;

    /// <inheritdoc />
    public IPluginHealthReporter Health { get; } = health ?? NullPluginHealthReporter.Instance;

    /// <inheritdoc />
    public IPluginConnectionReporter Connection { get; } = connection ?? NullPluginConnectionReporter.Instance;
}
