/*
 * Declares a MessagePack-serializable struct carrying one DateTime anchor value.
 */
using MessagePack;

namespace Selravo.Core.Licensing;

[MessagePackObject(false)]
public struct LicenseAnchorEnt
{
    /// <summary>
    /// Integer key 0 sets this property's position in the serialized array.
    /// </summary>
    [Key(0)]
    public DateTime AnchorUtc { get; set; }
}
