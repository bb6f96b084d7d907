using System.Text.Json.Serialization;

using MessagePack;

using Timebase.Core.UI.Contracts;

namespace Timebase.Explorer.Shared;

/// <summary>
/// Request body for adding a folder.
/// </summary>
[WireContract]
public record AddFolderRequest(string Path);
