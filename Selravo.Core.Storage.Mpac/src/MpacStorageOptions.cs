/*
 * Adds the required directory and file name of the storage file.
 */
using Selravo.Core.Domain.Storage;

namespace Selravo.Core.Storage.Mpac;

public class MpacStorageOptions: StorageOptions
{
    public required string Path { get; set; }
    public required string File { get; set; }
}
