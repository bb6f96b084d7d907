/*
 * MessagePack Key indexes fix each field's serialized position, so renumbering them changes the
 * layout.
 */
using MessagePack;

namespace Selravo.Storage;

[MessagePackObject()]
public struct ObjectBlockData
{
    [Key(0)]
    public ushort Version;

    [Key(1)]
    public DateTime Start;

    [Key(2)]
    public Dictionary<object, uint> Data;
}
