using Selravo.Core.Configuration.Migration;

namespace Selravo.Core.Configuration.Abstractions;

/// <summary>
/// The schema history of one plug-in type's stored settings in one configuration file.
/// </summary>
public interface IPluginSchemaMigrations
{
    /// <summary>The plug-in type name the records carry.</summary>
    string PluginType { get; }

    /// <summary>The configuration file (basename) the records live in.</summary>
    string TargetConfigFile { get; }

    /// <summary>The schema version the loaded plug-in writes.</summary>
    SemVer CurrentVersion { get; }

    /// <summary>The steps up to <see cref="CurrentVersion"/>.</summary>
    IReadOnlyList<IPluginSchemaStep> Steps { get; }
}
