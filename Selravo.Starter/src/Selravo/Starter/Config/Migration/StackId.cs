using Selravo.Core.Configuration;

namespace Selravo.Starter.Config.Migration;

/// <summary>
/// Mints the immutable id of a stack (<c>stk_</c> + six hex characters).
/// </summary>
public static class StackId
{
    public const string Prefix = "stk_";

    public static string New() => SurrogateId.Mint(Prefix);
}
