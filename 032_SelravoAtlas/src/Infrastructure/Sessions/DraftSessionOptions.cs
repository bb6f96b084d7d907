namespace Selravo.Atlas.Infrastructure.Sessions;

/// <summary>Options for draft sessions.</summary>
public sealed class DraftSessionOptions
{
    /// <summary>Directory holding the draft-session sidecar file.</summary>
    public string DataDirectory { get; set; } = string.Empty;
}
