/*
 * Builds commit messages for relationship batch writes: one item is named, while any other count
 * gives only the number.
 */
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Application.V2;

internal static class RelationshipBatchCommitMessage
{
    /// <summary>
    /// An empty list takes the count branch and gives "Add 0 relationships".
    /// </summary>
    public static string Add(IReadOnlyList<AddRelationshipRequest> items) =>
        items.Count == 1
            ? $"Add relationship {items[0].Name}"
            : $"Add {items.Count} relationships";

    public static string Update(IReadOnlyList<RelationshipUpdateItem> items) =>
        items.Count == 1
            ? $"Update relationship {items[0].Name}"
            : $"Update {items.Count} relationships";

    public static string Remove(IReadOnlyList<string> names) =>
        names.Count == 1
            ? $"Remove relationship {names[0]}"
            : $"Remove {names.Count} relationships";
}

/// <summary>
/// Pairs a relationship name with its update, so Update can name a one-item batch.
/// </summary>
public record RelationshipUpdateItem(string Name, UpdateRelationshipApiRequest Update);
