/*
 * Adds the storage folder and file name to the common options.
 */
using Selravo.Core.Domain.Storage;


namespace Selravo.Core.Storage.Json;


public class JsonStorageOptions : StorageOptions
{
    public required string Path { get; set; }
    
    public required string File { get; set; }
}
