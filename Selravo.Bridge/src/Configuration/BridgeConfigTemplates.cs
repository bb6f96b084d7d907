/*
 * Loads text files embedded in this assembly as manifest resources. Each resource name is built
 * from the assembly name, an optional sub-namespace and the file name. A missing resource yields
 * null instead of throwing.
 */
using System.Reflection;

namespace Selravo.Bridge.Configuration;

public static class BridgeConfigTemplates
{
    public const string ConfigFolder = "Config";

    private static readonly Assembly Owner = typeof(BridgeConfigTemplates).Assembly;

    public static string? Read(string fileName, string? embeddedSubNamespace = null)
    {
        // Manifest names are prefixed with the assembly name and optional sub-namespace, e.g.
        // "Selravo.Bridge.Sub.x.config".
        var assemblyName = Owner.GetName().Name ?? "Selravo.Bridge";
        var path = embeddedSubNamespace is null ? string.Empty : embeddedSubNamespace + ".";
        using var stream = Owner.GetManifestResourceStream($"{assemblyName}.{path}{fileName}");
        if (stream is null)
            return null;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Fixes the sub-namespace so callers get a one-argument lookup, the shape Prepare expects for
    /// its readEmbeddedResource parameter.
    /// </summary>
    public static Func<string, string?> ReaderFor(string embeddedSubNamespace)
        => fileName => Read(fileName, embeddedSubNamespace);
}
