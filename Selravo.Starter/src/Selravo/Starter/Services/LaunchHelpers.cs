using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Selravo.Starter.Services.Abstractions;

namespace Selravo.Starter.Services;

/// <summary>
/// Where a service's executable is, how its config becomes command-line arguments, and the route
/// it is reached at.
/// </summary>
public static class LaunchHelpers
{
    /// <summary>How a service's stored config blob binds to (and is written from) its config class.</summary>
    public static readonly JsonSerializerOptions ConfigBlobOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(allowIntegerValues: true) }
    };

    private const string SolutionFile = "Selravo.slnx";

    private static readonly ConcurrentDictionary<LaunchDescriptor, string> Resolved = new();

    /// <summary>
    /// The executable of a module: the installed layout's path, then the debug build path (both
    /// relative to the Starter's folder, written with either separator), then the service's build
    /// output anywhere in this source checkout. Off Windows the <c>.exe</c> is dropped (the apphost
    /// has no extension); without an apphost the <c>.dll</c> is used. Empty when there is nothing to
    /// launch; the installed path when nothing is found, so the failed start names it.
    /// </summary>
    public static string ResolveExePath(LaunchDescriptor? launch)
    {
        if (launch is null)
            return string.Empty;
        if (Resolved.TryGetValue(launch, out var known) && File.Exists(known))
            return known;

        var baseDir = AppContext.BaseDirectory;
        foreach (var relative in new[] { launch.Release, launch.Debug })
        {
            if (string.IsNullOrWhiteSpace(relative))
                continue;
            if (Existing(Path.GetFullPath(Path.Combine(baseDir, Normalize(relative)))) is { } found)
                return Resolved[launch] = found;
        }

        var exeName = Path.GetFileName(Normalize(launch.Release));
        if (exeName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            exeName = exeName[..^4];
        if (FindInCheckout(baseDir, exeName) is { } built)
            return Resolved[launch] = built;

        return Path.GetFullPath(Path.Combine(baseDir, Normalize(launch.Release)));
    }

    private static string Normalize(string relative)
    {
        var path = relative.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        if (!OperatingSystem.IsWindows() && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            path = path[..^4];
        return path;
    }

    /// <summary>The apphost at <paramref name="path"/>, else the .dll beside it.</summary>
    private static string? Existing(string path)
    {
        if (File.Exists(path))
            return path;
        var withoutExe = path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? path[..^4] : path;
        var dll = withoutExe + ".dll";
        return File.Exists(dll) ? dll : null;
    }

    /// <summary>
    /// Looks for <c>&lt;part&gt;/bin/&lt;configuration&gt;/&lt;tfm&gt;/&lt;exeName&gt;</c> under the checkout root
    /// (the folder holding Selravo.slnx above the Starter), preferring the Starter's own configuration
    /// and target framework.
    /// </summary>
    private static string? FindInCheckout(string baseDir, string exeName)
    {
        var root = new DirectoryInfo(baseDir);
        while (root is not null && !File.Exists(Path.Combine(root.FullName, SolutionFile)))
            root = root.Parent;
        if (root is null)
            return null;

        var tfmDir = new DirectoryInfo(baseDir.TrimEnd(Path.DirectorySeparatorChar));
        var tfm = tfmDir.Name;
        var configuration = tfmDir.Parent?.Name ?? "Debug";

        string? fallback = null;
        foreach (var part in root.EnumerateDirectories())
        {
            var bin = Path.Combine(part.FullName, "bin");
            if (!Directory.Exists(bin))
                continue;
            foreach (var configDir in Directory.EnumerateDirectories(bin))
            {
                var candidate = Existing(Path.Combine(configDir, tfm, exeName + (OperatingSystem.IsWindows() ? ".exe" : string.Empty)));
                if (candidate is null)
                    continue;
                if (string.Equals(Path.GetFileName(configDir), configuration, StringComparison.OrdinalIgnoreCase))
                    return candidate;
                fallback ??= candidate;
            }
        }
        return fallback;
    }

    /// <summary>
    /// The config document as <c>--Section:Key=value</c> arguments, one per value (array items as
    /// <c>Key:0</c>, <c>Key:1</c>, …). Null and empty values are left out, so the service's own
    /// defaults apply to them.
    /// </summary>
    public static IReadOnlyList<string> BuildArguments(string configJson)
    {
        var arguments = new List<string>();
        var root = JsonNode.Parse(configJson);
        if (root is not null)
            Flatten(root, string.Empty, arguments);
        return arguments;
    }

    private static void Flatten(JsonNode node, string prefix, List<string> arguments)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var (key, child) in obj)
                    if (child is not null)
                        Flatten(child, prefix.Length == 0 ? key : prefix + ":" + key, arguments);
                break;
            case JsonArray array:
                for (var i = 0; i < array.Count; i++)
                    if (array[i] is { } item)
                        Flatten(item, prefix + ":" + i.ToString(CultureInfo.InvariantCulture), arguments);
                break;
            case JsonValue value:
                var text = value.GetValueKind() switch
                {
                    JsonValueKind.String => value.GetValue<string>(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => value.ToJsonString()
                };
                if (!string.IsNullOrEmpty(text) && prefix.Length > 0)
                    arguments.Add($"--{prefix}={text}");
                break;
        }
    }

    /// <summary>The route a service is reached at (see <see cref="NormalizeRoute"/>), or empty.</summary>
    public static string DeriveRoute(KestrelConfig? kestrel) => NormalizeRoute(kestrel) ?? string.Empty;

    /// <summary>
    /// The service's HTTP listener (else its HTTPS one) as a dialable URL: wildcard hosts
    /// (<c>0.0.0.0</c>, <c>+</c>, <c>*</c>, <c>[::]</c>) become localhost and a trailing slash is dropped.
    /// Null when the service has no listener.
    /// </summary>
    public static string? NormalizeRoute(KestrelConfig? kestrel)
    {
        var url = kestrel?.Endpoints?.Http?.Url;
        if (string.IsNullOrWhiteSpace(url))
            url = kestrel?.Endpoints?.Https?.Url;
        if (string.IsNullOrWhiteSpace(url))
            return null;

        url = url.Trim()
            .Replace("://0.0.0.0", "://localhost")
            .Replace("://+", "://localhost")
            .Replace("://*", "://localhost")
            .Replace("://[::]", "://localhost");
        return url.TrimEnd('/');
    }
}
