using Selravo.Core.Configuration.Migration;

namespace Selravo.Explorer.Configuration;

/// <summary>
/// Reads the shipped configuration templates out of this assembly's embedded resources,
/// so the top-up never depends on a file the deployment lays next to the binary.
/// </summary>
internal static class ExplorerConfigTemplates
{
    public const string Settings = "settings.config";

    public const string Sources = "Config/sources.config";

    public const string Folders = "Config/folders.config";

    public const string Trends = "Config/trends.config";

    public static readonly IReadOnlyList<string> All =
    [
        Settings,
        Sources,
        Folders,
        Trends
    ];

    private static readonly System.Reflection.Assembly Host = typeof(ExplorerConfigTemplates).Assembly;

    private static string ResourceName(string relativeName)
    {
        // Slashes in either direction become dots to match the manifest resource naming, so
        // "Config/sources.config" is looked up as "<assembly>.Config.sources.config".
        return $"{Host.GetName().Name}.{relativeName.Replace('/', '.').Replace('\\', '.')}";
    }

    /// <summary>
    /// The shipped base template for <paramref name="relativeName"/>.
    /// </summary>
    public static string ReadBase(string relativeName)
    {
        return
            Read(ResourceName(relativeName)) ??
            throw new InvalidOperationException(
                $"the shipped configuration template '{relativeName}' is not embedded in {Host.GetName().Name}. " +
                "Add an <EmbeddedResource Include=\"...\"/> item for it.");
    }

    /// <summary>
    /// The environment-named overlay for <paramref name="relativeName"/>, or <c>null</c> when none
    /// is shipped.
    /// </summary>
    public static string? ReadOverlay(string relativeName, string environmentName)
    {
        // A missing overlay resource yields null rather than an error, because an environment may
        // ship no overlay.
        return Read(ResourceName(OverlayRelativeName(relativeName, environmentName)));
    }

    /// <summary>
    /// The template for <paramref name="relativeName"/> in the given environment.
    /// </summary>
    public static ConfigTemplate For(string relativeName, string environmentName)
    {
        return new(relativeName, ReadBase(relativeName), ReadOverlay(relativeName, environmentName));
    }

    /// <summary>
    /// The version a shipped configuration file is at in this build.
    /// </summary>
    public static SemVer ShippedDocumentVersion(string relativeName)
    {
        // Every template shares the release version whatever name is passed, so all files are
        // topped up only once they migrate to the current release.
        return ReleaseVersion.Current;
    }

    private static string OverlayRelativeName(string relativeName, string environmentName)
    {
        var extension = Path.GetExtension(relativeName);
        // The overlay name is inserted before the extension: "Config/sources.config" in
        // "Production" becomes "Config/sources.Production.config". A name with no extension gets
        // the environment appended.
        var stem = relativeName[..^extension.Length];

        return $"{stem}.{environmentName}{extension}";
    }

    private static string? Read(string resourceName)
    {
        using var stream = Host.GetManifestResourceStream(resourceName);

        if (stream is null)
        {
            return null;
        }

        using var reader = new StreamReader(stream);

        return reader.ReadToEnd();
    }
}
