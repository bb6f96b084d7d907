namespace Selravo.Collector.Configuration;

using Microsoft.Extensions.Hosting;

using System.IO;
using System.Reflection;
using System.Text;

/// <summary>
/// One section of a product's layered configuration. Holds the embedded <see cref="Base"/> template
/// that ships with every build together with the optional environment-specific <see cref="Overlay"/>
/// that shadows it - the <c>&lt;Stem&gt;.config</c> + optional <c>&lt;Stem&gt;&lt;Suffix&gt;.config</c>
/// pair, read from the assembly's manifest resources.
/// </summary>
internal sealed record EmbeddedConfigTemplate(string Base, string? Overlay)
{
    /// <summary>
    /// The overlay suffix for the host environment: <c>".Docker"</c> for the Docker environment,
    /// <c>".Development"</c> for development, otherwise empty (no overlay).
    /// </summary>
    public static string EnvironmentSuffix(IHostEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        // Docker is checked before development, so a host whose environment is "Docker" always
        // gets the Docker overlay and never the development one.
        if (environment.IsEnvironment("Docker"))
        {
            return ".Docker";
        }

        return environment.IsDevelopment() ? ".Development" : string.Empty;
    }

    /// <summary>
    /// Reads the base template <c>&lt;resourceStem&gt;&lt;extension&gt;</c> (required) and the overlay
    /// <c>&lt;resourceStem&gt;&lt;environmentSuffix&gt;&lt;extension&gt;</c> (optional, skipped when the
    /// suffix is empty) from the embedded resources of <paramref name="assembly"/>.
    /// </summary>
    public static EmbeddedConfigTemplate Read(Assembly assembly, string resourceStem, string environmentSuffix, string extension = ".config")
    {
        ArgumentNullException.ThrowIfNull(assembly);
        var resourceName = resourceStem + extension;
        // Only the base template is mandatory; a missing overlay silently yields null rather than
        // failing.
        var baseText = ReadIfEmbedded(assembly, resourceName)
            ?? throw new FileNotFoundException(
                $"The embedded configuration template '{resourceName}' is missing from assembly "
                + $"'{assembly.GetName().Name}', so {Path.GetFileName(resourceStem)}{extension} cannot be composed.",
                resourceName);
        // An empty suffix skips the overlay lookup entirely, so no resource named just stem plus
        // extension is read twice as its own overlay.
        var overlayText = environmentSuffix.Length == 0
            ? null
            : ReadIfEmbedded(assembly, resourceStem + environmentSuffix + extension);
        return new EmbeddedConfigTemplate(baseText, overlayText);
    }

    private static string? ReadIfEmbedded(Assembly assembly, string resourceName)
    {
        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream is null)
        {
            return null;
        }

        // Byte order mark detection lets a resource saved with a BOM or as UTF-16 still decode;
        // UTF-8 is only the fallback.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }
}
