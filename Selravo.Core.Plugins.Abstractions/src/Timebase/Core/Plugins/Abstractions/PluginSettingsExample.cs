namespace Selravo.Core.Plugins.Abstractions;

/// <summary>One example a plugin ships, to start or reset an instance's settings from.</summary>
/// <param name="Id">Names the example in a reset request.</param>
/// <param name="Name">The example's display name.</param>
/// <param name="Description">What the example sets up.</param>
/// <param name="Json">The settings, as the instance's settings JSON.</param>
public sealed record PluginSettingsExample(string Id, string Name, string Description, string Json);
