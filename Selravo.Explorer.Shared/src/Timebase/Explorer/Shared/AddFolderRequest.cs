using System.Text.Json.Serialization;

using MessagePack;

using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

/// <summary>
/// Request body for adding a folder.
/// </summary>
[WireContract]
public record AddFolderRequest(string Path);
