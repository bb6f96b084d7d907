using Selravo.Core.Configuration;

namespace Selravo.Starter.Config.Migration;

/// <summary>
/// Mints the immutable id of a service instance (<c>svc_</c> + six hex characters).
/// </summary>
public static class ServiceId
{
    public const string Prefix = "svc_";

    public static string New() => SurrogateId.Mint(Prefix);
}
