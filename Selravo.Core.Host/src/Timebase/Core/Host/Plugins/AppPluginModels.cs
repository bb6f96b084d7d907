/*
 * Carries plugin data between the catalog and the plugin endpoints: AppPluginInfo describes one
 * plugin and its examples, and AppPluginTestRequest is the body of the test POST, which keeps
 * Settings as an unparsed JsonElement.
 */
using System.Text.Json;

namespace Selravo.Core.Host.Plugins;

public sealed record AppPluginInfo(
    string TypeName,
    string DisplayName,
    string Description,
    string? Category,
    string? DocsUrl,
    string AssemblyName,
    string AssemblyVersion,
    bool HasSchema,
    bool SupportsTest,
    int InstanceCount,
    bool SupportsReset = false,
    string? ExampleSettingsJson = null,
    IReadOnlyList<AppPluginExample>? Examples = null);

public sealed record AppPluginExample(string Id, string Name, string Description);

public sealed record AppPluginTestRequest(JsonElement? Settings, string? InstanceId);
