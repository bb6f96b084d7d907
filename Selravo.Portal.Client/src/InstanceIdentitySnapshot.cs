using Selravo.Core.Licensing;
using Microsoft.Extensions.Logging;

namespace Selravo.Portal.Client;

/// <summary>
/// One reading of a component's own identity and grace anchor,
/// taken off the licensing foundation
/// (<see cref="Selravo.Core.Licensing.InstanceInfo"/>) rather
/// than parsed again here.
///
/// Read best-effort and never throwing: where it can't be read the
/// reading is empty, and an announce shouldn't stop for it.
/// </summary>
internal sealed class InstanceIdentitySnapshot
{
    private InstanceIdentitySnapshot(Selravo.Core.Licensing.InstanceInfo? info)
    {
        Info = info;
    }

    public Selravo.Core.Licensing.InstanceInfo? Info { get; }

    /// <summary>
    /// Whether the identity was persisted, as the licensing foundation
    /// reports it; true where nothing could be read.
    /// </summary>
    public bool IdentityPersisted => Info?.IdentityPersisted ?? true;

    /// <summary>
    /// A default Created is treated as not known rather than as a real year-one timestamp.
    /// </summary>
    public System.DateTime? Created => Info is { Created: var c } && c != default ? c : null;

    public System.DateTime? GraceAnchorUtc => Info?.GraceAnchorUtc;

    public string? Serial => Info?.Serial;

    public static InstanceIdentitySnapshot Read(ILogger logger, string component, string dataPath)
    {
        try
        {
            // Initialize, not a plain read: a fresh install has no
            // instance state yet.
            return new InstanceIdentitySnapshot(InstanceInfo.Initialize(logger, component, dataPath));
        }
        catch (System.Exception exception)
        {
            // Only the message is logged, keeping the warning short; the announce goes on with an
            // empty reading.
            logger.LogWarning("{Component} could not read instance state for the licensing foundation: {Error}", component, exception.Message);
            return new InstanceIdentitySnapshot(null);
        }
    }
}
