namespace Selravo.Atlas.Infrastructure.Compilation;

/// <summary>
/// Configuration for the <see cref="WorldCompiler"/> background service.
/// Bound from the <c>Compilation</c> config section.
/// </summary>
public sealed class CompilationOptions
{
    public const string SectionName = "Compilation";

    /// <summary>
    /// Defaults to true, so a missing config section still recompiles on startup.
    /// </summary>
    public bool AutoRecompileOnStartup { get; set; } = true;

    /// <summary>
    /// Currently checks nothing; binding is accepted as is.
    /// </summary>
    public void Validate()
    {
    }
}
