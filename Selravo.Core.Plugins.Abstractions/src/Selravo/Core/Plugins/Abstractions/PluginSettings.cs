/*
 * Creates a settings object through its parameterless constructor and fills it by binding a
 * configuration section, either for a compile-time type or for a Type known only at run time.
 */
using System;
using Microsoft.Extensions.Configuration;

namespace Selravo.Core.Plugins.Abstractions;

public static class PluginSettings
{
    public static T BindSettings<T>(this IConfiguration section) where T : new()
    {
        ArgumentNullException.ThrowIfNull(section);

        var settings = new T();
        section.Bind(settings);

        return settings;
    }

    public static object BindSettings(this IConfiguration section, Type settingsType)
    {
        ArgumentNullException.ThrowIfNull(section);
        ArgumentNullException.ThrowIfNull(settingsType);

        var settings = Activator.CreateInstance(settingsType)
            ?? throw new InvalidOperationException(
                $"'{settingsType.FullName}' could not be constructed; a settings type needs a public parameterless constructor.");

        // Keys the section lacks leave the values set by the constructor in place.
        section.Bind(settings);

        return settings;
    }
}
