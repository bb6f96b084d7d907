using System.Text.Json.Serialization;

using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

/// <summary>
/// One node in the Explorer's connection tree.
/// </summary>
/// <param name="Id">The external-facing folder id.</param>
/// <param name="ParentId">The parent id, or null for the root itself.</param>
/// <param name="Name">The display name.</param>
[WireContract]
public record Folder(string Id, string? ParentId, string Name);
