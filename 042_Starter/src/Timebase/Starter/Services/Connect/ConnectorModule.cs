using System;
using Timebase.Starter.Services.Abstractions;

namespace Timebase.Starter.Services.Connect;

public sealed class ConnectorModule : IServiceModule
{
    public string TypeName => "Timebase.Connector";
    public string DisplayName => "Connect";

    public Type ConfigType => typeof(ConnectorConfig);
    /// <summary>
    /// The first path fits an installed layout with a sibling Connector folder. The second fits a
    /// source checkout's Debug build output, and its "net10.0" must change along with the target
    /// framework.
    /// </summary>
    public LaunchDescriptor Launch => new(
            "..\\Connector\\Timebase.Connect.exe",
            "..\\..\\..\\Timebase.Connect\\src\\Timebase.Connect\\bin\\Debug\\net10.0\\Timebase.Connect.exe");
}
