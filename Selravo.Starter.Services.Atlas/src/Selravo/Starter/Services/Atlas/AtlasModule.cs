/*
 * Registers Atlas as a service module, ties its type name to AtlasConfig, and gives separate
 * release and debug executable paths.
 */
using Selravo.Starter.Services.Abstractions;

namespace Selravo.Starter.Services.Atlas;

public sealed class AtlasModule : IServiceModule
{
    public string TypeName => "Selravo.Atlas";
    public string DisplayName => "Atlas";
    public Type ConfigType => typeof(AtlasConfig);

    public LaunchDescriptor? Launch => new(
        Release: @"..\Atlas\Selravo.Atlas.exe",
        Debug: @"..\..\..\Selravo.Atlas\src\Selravo.Atlas\bin\Debug\" + BuildInfo.Tfm + @"\Selravo.Atlas.exe");
}
