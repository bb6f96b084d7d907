using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

/// <summary>
/// Request body for enabling or disabling a plugin instance.
/// </summary>
[WireContract]
public sealed record SetEnabledRequest(bool Enabled);
