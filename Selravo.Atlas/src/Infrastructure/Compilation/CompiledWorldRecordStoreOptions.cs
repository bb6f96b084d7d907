namespace Selravo.Atlas.Infrastructure.Compilation;

/// <summary>
/// Data directory settings for the compile-record file; an empty or whitespace value falls back to
/// the current working directory in the store constructor.
/// </summary>
public sealed class CompiledWorldRecordStoreOptions
{
    /// <summary>
    /// Directory holding the single <c>compiled-worlds.json</c> file. Defaults
    /// to <c>Environment.CurrentDirectory</c> — the persistent volume in
    /// containerised deployments (same convention as the other Atlas stores).
    /// </summary>
    public string DataDirectory { get; set; } = string.Empty;
}
