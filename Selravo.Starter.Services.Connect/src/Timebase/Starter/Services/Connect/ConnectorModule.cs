/*
 * Describes the connector as a service module: its type name, display name, config class and the
 * executable paths used to launch it.
 */
using System;
using Selravo.Starter.Services.Abstractions;

namespace Selravo.Starter.Services.Connect;

public sealed class ConnectorModule : IServiceModule
{
    public string TypeName => "Selravo.Connector";
    public string DisplayName => "Connect";

    public Type ConfigType => typeof(ConnectorConfig);
    /// <summary>
    /// The first path is the installed layout, and the second points at a Debug build output in the
    /// source tree.
    /// </summary>
    public LaunchDescriptor Launch => new(
            "..\\Connector\\Selravo.Connect.exe",
            "..\\..\\..\\Selravo.Connect\\src\\Selravo.Connect\\bin\\Debug\\net10.0\\Selravo.Connect.exe");
}
