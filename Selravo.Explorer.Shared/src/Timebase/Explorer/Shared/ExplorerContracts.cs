/*
 * Records exchanged on the wire describe sources, tree nodes and paged search results. A Source
 * keeps its details as unparsed JSON, a SourceNode can name a parent node by id, and search
 * results come as pages of SourceNode items grouped per source with a status.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

[WireContract]
public record class Source(
    [property: JsonPropertyName("i")] string Id,
    [property: JsonPropertyName("n")] string Name,
    [property: JsonPropertyName("t")] string Type,
    [property: JsonPropertyName("d")] JsonElement? Details);

[WireContract]
public abstract record class SourceDetails : ISourceConfigContract;

[WireContract]
public record class SourceNode
{
    public required string Id { get; init; }
    public required string Text { get; init; }
    public required SourceNodeKind Kind { get; init; }
    public NodeIcon Icon { get; init; }
    public string? ParentId { get; init; }
    public bool Children { get; init; }
    public string? Description { get; init; }
    public JsonElement? Binding { get; init; }
    public string? Type { get; init; }
    public string? Unit { get; init; }
    public string? Alias { get; init; }
    public IReadOnlyDictionary<string, string>? Fields { get; init; }
    public IReadOnlyDictionary<string, string>? DefaultFilters { get; init; }
    public IReadOnlyDictionary<string, string>? States { get; init; }
}

[WireContract]
public record class SearchResultPage<T>(
    IReadOnlyList<T> Items,
    string? NextCursor,
    int? TotalCount,
    bool Truncated = false);

[WireContract]
public record class SourceSearchGroup(
    string SourceId,
    SearchResultPage<SourceNode> Page,
    SourceSearchStatus Status);
