namespace Selravo.Atlas.Infrastructure.Licensing;

using Selravo.Core.Licensing;
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging;

/// <summary>
/// Owns the Atlas instance identity: the stable serial number and creation
/// timestamp held by the instance sidecar file.
/// </summary>
/// <remarks>
/// <para>
/// The sidecar lives in the Data root. Installs that predate the root split
/// kept the sidecar in the Config root; <see cref="RelocateLegacyStateFile"/>
/// moves it once, at the first start on the new layout.
/// </para>
/// </remarks>
public sealed class AtlasInstance
{
    /// <summary>Product component identifier used in logs and in the sidecar file name.</summary>
    private const string Component = "Atlas";

    /// <summary>The instance sidecar contents and lifecycle.</summary>
    private InstanceInfo _instanceInfo;

    /// <summary>The directory holding the instance sidecar (re-read by <see cref="Save"/>).</summary>
    private readonly string _dataPath;

    /// <summary>
    /// Test-only override for the fatal-initialization exit (which is otherwise
    /// <c>Environment.Exit(1)</c>). Null in production. When set it is invoked
    /// instead of exiting, and the constructor then continues without instance
    /// information and with no pending lifecycle events, so a test can exercise
    /// the failure path without the host quitting.
    /// </summary>
    internal static Action<int>? ExitOverride { get; set; }

    /// <summary>Initializes a new instance of the <see cref="AtlasInstance"/> class.</summary>
    /// <param name="logger">Logger for instance initialization.</param>
    /// <param name="dataPath">The directory holding the instance sidecar (the Data root).</param>
    /// <param name="legacyStatePath">
    /// The instance directory the Config root resolved to, consulted once for a
    /// sidecar written by an install before the root split (see
    /// <see cref="RelocateLegacyStateFile"/>); null or equal to
    /// <paramref name="dataPath"/> skips the check.
    /// </param>
    public AtlasInstance(ILogger<AtlasInstance> logger, string dataPath, string? legacyStatePath = null)
    {
        _dataPath = dataPath;

        try
        {
            RelocateLegacyStateFile(logger, dataPath, legacyStatePath);
            // Relocation runs first so that Initialize finds a moved sidecar and keeps its serial
            // instead of minting a new one.
            _instanceInfo = InstanceInfo.Initialize(logger, Component, dataPath, out IReadOnlyList<InstanceLifecycleEvent> lifecycleEvents);
            PendingLifecycleEvents = lifecycleEvents;
        }
        catch (Exception ex)
        {
            // Any failure to establish identity is fatal, because Serial and the other properties
            // depend on _instanceInfo.
            logger.LogCritical("{Component} failed to initialize instance information: {Exception}", Component, ex.Message);

            // A test override replaces the exit; construction then continues
            // with no pending lifecycle events.
            if (ExitOverride is { } exitAction)
            {
                // On this path _instanceInfo stays unset, so reading Serial, Created or Name later
                // will fail.
                exitAction(1);
                PendingLifecycleEvents = [];
                return;
            }

            // The process exits here; it does not rethrow, so the host never sees an exception.
            Environment.Exit(1);
        }
    }

    /// <summary>Gets the persistent serial number identifying this Atlas instance.</summary>
    public string Serial => _instanceInfo.Serial;

    /// <summary>Gets the timestamp when this Atlas instance was first initialized.</summary>
    public DateTime Created => _instanceInfo.Created;

    /// <summary>Gets the display name; falls back to the component if unset.</summary>
    public string Name => _instanceInfo.DisplayName(Component);

    /// <summary>Gets the administrator-authored description used for identification.</summary>
    public string? Description => _instanceInfo.Description;

    /// <summary>
    /// Persists a new display name and description into the instance sidecar file.
    /// An empty or whitespace name or description clears it.
    /// </summary>
    /// <param name="name">The display name, or null to clear it.</param>
    /// <param name="description">The description, or null to clear it.</param>
    public void Save(string? name, string? description)
    {
        // The returned record replaces the cached one, so the properties reflect exactly what was
        // written; values are trimmed before saving.
        _instanceInfo = InstanceInfo.Save(
            Component,
            _dataPath,
            string.IsNullOrWhiteSpace(name) ? null : name.Trim(),
            string.IsNullOrWhiteSpace(description) ? null : description.Trim());
    }

    /// <summary>Gets lifecycle events recorded during startup, for deferred Portal delivery.</summary>
    public IReadOnlyList<InstanceLifecycleEvent> PendingLifecycleEvents { get; }

    /// <summary>
    /// Moves a sidecar from its pre-split home in the Config root to the Data
    /// root on the first start after the upgrade, so an in-place upgrade keeps
    /// the existing serial and creation date rather than minting a new identity.
    /// Best effort: a failed move is logged and the instance proceeds with a
    /// fresh identity, exactly as when no sidecar exists at all.
    /// </summary>
    /// <param name="logger">Logger for the move outcome.</param>
    /// <param name="dataPath">The Data-root directory to move into.</param>
    /// <param name="legacyStatePath">The Config-root directory the sidecar may still occupy, or null to skip.</param>
    private static void RelocateLegacyStateFile(ILogger logger, string dataPath, string? legacyStatePath)
    {
        // Full paths are compared so that relative or differently written forms of the same
        // directory are not treated as a move.
        if (string.IsNullOrWhiteSpace(legacyStatePath)
            || Path.GetFullPath(legacyStatePath) == Path.GetFullPath(dataPath))
        {
            return;
        }

        // The file name must match the one InstanceInfo uses for this component, or a moved
        // sidecar would not be found.
        string fileName = Component.ToLowerInvariant() + ".state";
        string source = Path.Combine(legacyStatePath, fileName);
        string destination = Path.Combine(dataPath, fileName);

        // The new-root copy wins if both exist: an existing Data-root sidecar is
        // already authoritative and mustn't be overwritten by an older leftover.
        if (!File.Exists(source) || File.Exists(destination))
        {
            return;
        }

        try
        {
            // The Data root may not exist yet on first start after the upgrade, and the move needs
            // the target directory.
            Directory.CreateDirectory(dataPath);
            File.Move(source, destination);
            logger.LogInformation("{Component} moved {File} from the Config root to the Data root, preserving this install's serial", Component, fileName);
        }
        catch (Exception ex)
        {
            logger.LogWarning("{Component} could not move {Source} to {Destination}: {Error}. A new instance identity will be created.", Component, source, destination, ex.Message);
        }
    }
}
