namespace Selravo.Starter.Services.Abstractions;

/// <summary>
/// The two places a service executable is looked for, both relative to the Starter's own folder:
/// <paramref name="Release"/> in an installed layout, <paramref name="Debug"/> in a source
/// checkout's build output.
/// </summary>
public sealed record LaunchDescriptor(string Release, string Debug);
