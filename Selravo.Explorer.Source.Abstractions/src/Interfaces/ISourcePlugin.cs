using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Explorer.Source.Abstractions.Interfaces;

/// <summary>
/// A running source instance. Its capabilities (browse, read, stats, raw, realtime) are the
/// ICan* interfaces it also implements; the host asks for each one by type.
/// </summary>
public interface ISourcePlugin : IPluginInstance
{
}
