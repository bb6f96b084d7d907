/*
 * Mints short ids for frames, bands and band items from a fixed prefix plus the first four hex
 * digits of a new GUID, such as "frm_" followed by four characters.
 */
namespace Selravo.Explorer.Migration.Sources;

internal static class FrameId
{
    public static string New()
    {
        return "frm_" + Guid.NewGuid().ToString("N")[..4];
    }
}

internal static class BandId
{
    public static string New()
    {
        return "bnd_" + Guid.NewGuid().ToString("N")[..4];
    }
}

internal static class BandItemId
{
    public static string New()
    {
        return "itm_" + Guid.NewGuid().ToString("N")[..4];
    }
}
