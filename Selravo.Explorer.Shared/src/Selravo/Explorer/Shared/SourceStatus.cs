using System;
using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

/// <summary>
/// Per-instance health of a plugin source: its identity, type, enabled
/// flag and lifecycle status.
/// </summary>
[WireContract]
public sealed record SourceStatus(
    string Id,
    string Name,
    string Type,
    bool Enabled,
    PluginInstanceStatus Status);
