using System.Reflection;
using System.Text.Json.Nodes;
using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Starter.Configuration;

/// <summary>
/// The Service Starter's shipped configuration templates, embedded as manifest resources in the host assembly.
///
/// Two layers per document: <see cref="ReadBase"/> for the shipped base and <see cref="ReadOverlay"/> for the per-environment overlay (absent
/// for most components).
/// </summary>
internal static class StarterConfigTemplates
{
    /// <summary>
    /// Relative names use forward slashes; a folder prefix such as "Config/" becomes part of the
    /// manifest resource name once the slashes turn into dots.
    /// </summary>
    public const string Settings = "settings.config";
    public const string Services = "Config/services.config";

    /// <summary>The assembly whose manifest carries the embedded config templates.</summary>
    private static readonly Assembly Host = typeof(StarterConfigTemplates).Assembly;

    /// <summary>The `$schemaVersion` the shipped base at <paramref name="relativeName" /> declares — the first-create stamp before any upgrade chain has run.</summary>
    public static SemVer ShippedDocumentVersion(string relativeName) =>
        JsonNode.Parse(ReadBase(relativeName), documentOptions: ConfigurationJson.ReadOptions) is JsonObject root
            ? VersionHeader.ReadDocumentVersion(root)
            : SemVer.Zero;

    /// <summary>The shipped base — throws when the template is missing, since a binary without its templates is a packaging bug rather than a recoverable
    /// state.</summary>
    public static string ReadBase(string relativeName) =>
        Read(ResourceName(relativeName))
        ?? throw new InvalidOperationException($"the shipped configuration template '{relativeName}' is not embedded in {Host.GetName().Name}. Add an <EmbeddedResource Include=\"...\"/> item for it.");

    /// <summary>The per-environment overlay, or <c>null</c> when that environment ships none.</summary>
    public static string? ReadOverlay(string relativeName, string environmentName) => Read(ResourceName(OverlayRelativeName(relativeName, environmentName)));

    /// <summary>Everything needed to converge one document, resolved for the environment at hand.</summary>
    public static ConfigTemplate For(string relativeName, string environmentName) => new(relativeName, ReadBase(relativeName), ReadOverlay(relativeName, environmentName));

    /// <summary>`settings.Development.config` — the environment name inserted before the extension.</summary>
    private static string OverlayRelativeName(string relativeName, string environmentName)
    {
        // Path.GetExtension keeps the leading dot, so "settings.config" yields ".config" and the
        // slice below drops exactly that suffix.
        string extension = Path.GetExtension(relativeName);

        // For "Config/services.config" and "Development" this gives
        // "Config/services.Development.config". A name without an extension gets the environment
        // appended after a dot.
        return $"{relativeName[..^extension.Length]}.{environmentName}{extension}";
    }

    /// <summary>
    /// Manifest names are the assembly name plus the path with both separator kinds turned into
    /// dots, so "Config/services.config" and "Config\services.config" resolve to the same resource.
    /// </summary>
    private static string ResourceName(string relativeName) => Host.GetName().Name + "." + relativeName.Replace('/', '.').Replace('\\', '.');

    private static string? Read(string resourceName)
    {
        using Stream? stream = Host.GetManifestResourceStream(resourceName);
        // A missing resource is reported as null, so ReadBase can throw for it while ReadOverlay
        // treats it as "no overlay for this environment".
        if (stream is null)
        {
            return null;
        }

        using StreamReader reader = new(stream);
        // Reads with the StreamReader's default encoding detection; the whole template is returned
        // as one string.
        return reader.ReadToEnd();
    }
}

/// <summary>
/// The layers of one configuration document: shipped <see cref="BaseJson" /> and optional <see cref="OverlayJson" />, keyed by
/// <see cref="RelativeName" />.
/// </summary>
internal sealed record ConfigTemplate(string RelativeName, string BaseJson, string? OverlayJson)
{
    /// <summary>
    /// Only the last path segment, so "Config/services.config" gives "services.config".
    /// </summary>
    public string FileName => Path.GetFileName(RelativeName);
}

/// <summary>Config keys that embed a filesystem path — resolved once at load to a concrete directory.</summary>
internal static class StarterPaths
{
    /// <summary>This component's config bucket name.</summary>
    public const string Component = "Service Starter";

    /// <summary>Resolves a configured path (or the default sub-path) for this component.</summary>
    public static string Resolve(string? configured, string sub) => SelravoPathResolver.Resolve(configured, Component, sub);
}

/// <summary>The Service Starter's `settings.config` migration — version 2.0.0, leaving the document unchanged.</summary>
public sealed class StarterSettings : IDocumentMigration
{
    /// <inheritdoc />
    public string TargetConfigFile => StarterConfigTemplates.Settings;

    /// <inheritdoc />
    public SemVer Version => new(2, 0, 0);

    /// <summary>
    /// Version 2.0.0 leaves the document as it is; returning the same instance means no changes are
    /// made.
    /// </summary>
    public JsonObject Up(JsonObject root, IMigrationContext ctx) => root;
}
