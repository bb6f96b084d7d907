/*
 * Supplies the target framework folder name inserted into BridgeModule's bin\Debug launch path.
 */
namespace Selravo.Starter.Services.Bridge;

internal static class BuildInfo
{
    internal const string Tfm = "net10.0";
}
