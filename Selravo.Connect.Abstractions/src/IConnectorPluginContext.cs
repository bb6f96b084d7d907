/*
 * Declares what a connector plugin receives: its identity, certificate path, configuration
 * section, logger factory, lifetime token, and a way to subscribe to config changes. Alias, Name
 * and HostIdentity default to null, so implementers may leave them out.
 */
using System;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.Abstractions
{
    /// <summary>
    /// What Atlas's ConnectorPluginHost hands to <c>IConnectorPluginModule.Create</c>.
    /// </summary>
    public interface IConnectorPluginContext : IConfigurablePluginContext
    {
        string Id { get; }

        string? Alias => null;

        string? Name => null;

        string CertificatesPath { get; }

        HostPulseIdentity? HostIdentity => null;

        IConfiguration Section { get; }

        ILoggerFactory LoggerFactory { get; }

        CancellationToken Lifetime { get; }

        IDisposable OnConfigChange(Action<IConfiguration> handler);
    }
}
