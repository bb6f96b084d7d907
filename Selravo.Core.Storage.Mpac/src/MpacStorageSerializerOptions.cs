/*
 * Supplies the MessagePack settings for reading and writing the storage file, adding LZ4
 * block-array compression to the standard ones.
 */
using System.Collections.Concurrent;
using MessagePack;

namespace Selravo.Core.Storage.Mpac;

internal static class MpacStorageSerializerOptions
{
    public static MessagePackSerializerOptions GetSerializerOptions()
    {
        return MessagePackSerializerOptions.Standard
            .WithCompression(MessagePackCompression.Lz4BlockArray);
    }
}
