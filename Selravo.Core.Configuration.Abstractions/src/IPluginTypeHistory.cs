namespace Selravo.Core.Configuration.Abstractions;

/// <summary>The retired names of one plug-in type, so stored records can be carried to the current name.</summary>
public interface IPluginTypeHistory
{
    /// <summary>The current type name.</summary>
    string PluginType { get; }

    IReadOnlyList<LegacyPluginType> LegacyTypes { get; }
}
