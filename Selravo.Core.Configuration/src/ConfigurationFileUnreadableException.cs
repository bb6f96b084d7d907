namespace Selravo.Core.Configuration;

/// <summary>A configuration file exists but cannot be read or parsed, so the host refuses to start on a guess.</summary>
public sealed class ConfigurationFileUnreadableException : Exception
{
    public ConfigurationFileUnreadableException(string fileName, string path, Exception innerException)
        : base($"{fileName} at '{path}' could not be read: {innerException.Message} Fix or remove the file and start again.",
            innerException)
    {
        FileName = fileName;
        Path = path;
    }

    /// <summary>The file's name, e.g. <c>settings.config</c>.</summary>
    public string FileName { get; }

    /// <summary>The full path that was read.</summary>
    public string Path { get; }
}
