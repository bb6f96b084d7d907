namespace Selravo.Collector;

/// <summary>
/// Gives a newly added collector its first settings: the settings posted with it, else the
/// plugin's first example, else the plugin's default settings.
/// </summary>
internal static class NewCollectorSettings
{
    public static async Task SeedAsync(
        ConfigService config,
        PluginService plugins,
        CollectorInstanceConfig instance,
        string? settingsJson = null,
        CancellationToken ct = default)
    {
        var json = settingsJson;
        if (json is null && instance.Type is { } type)
        {
            json = plugins.TryGetResetJson(type, null, out var example)
                ? example
                : plugins.Settings.GetValueOrDefault(type);
        }

        if (json is null)
        {
            return;
        }

        await config.SaveInstanceSettingsAsync(instance.Id, json, ct, plugins.SecretKeysFor(instance.Type));
    }
}
