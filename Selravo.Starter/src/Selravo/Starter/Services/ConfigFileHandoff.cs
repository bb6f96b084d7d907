namespace Selravo.Starter.Services;

/// <summary>
/// Hands a child its whole config document through a file: the JSON is written to a private
/// temporary file whose path is passed as <c>--ConfigFile=&lt;path&gt;</c>; the file is removed once
/// the child has exited.
/// </summary>
public static class ConfigFileHandoff
{
    public const string ArgumentName = "ConfigFile";
    private const string ArgumentPrefix = "--" + ArgumentName + "=";

    public static IReadOnlyList<string> Encode(string configJson)
    {
        var directory = Path.Combine(Path.GetTempPath(), "selravo-starter");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, $"config-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, configJson);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return [ArgumentPrefix + path];
    }

    /// <summary>Removes the hand-off file named in <paramref name="arguments"/>, if any.</summary>
    public static void Release(IReadOnlyList<string> arguments)
    {
        foreach (var argument in arguments)
        {
            if (!argument.StartsWith(ArgumentPrefix, StringComparison.Ordinal))
                continue;
            try { File.Delete(argument[ArgumentPrefix.Length..]); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
