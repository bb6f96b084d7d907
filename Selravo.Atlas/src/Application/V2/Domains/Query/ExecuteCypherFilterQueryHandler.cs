using MediatR;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Atlas.QueryEngine.Analysis;
using Selravo.Atlas.QueryEngine.Execution;
using Selravo.Atlas.QueryEngine.Parsing;
using Selravo.Atlas.QueryEngine.Results;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Application.V2.Domains.Query;

/// <summary>
/// Runs a query and also groups the entity cells it hit by class name, with each class's distinct
/// ids and their canonical URIs.
/// </summary>
internal sealed class ExecuteCypherFilterQueryHandler
    : IQueryHandler<ExecuteCypherFilterQuery, CypherFilterResult>
{
    private readonly IWorldCache _worldCache;

    public ExecuteCypherFilterQueryHandler(IWorldCache worldCache) => _worldCache = worldCache;

    public Task<Result<CypherFilterResult>> Handle(
        ExecuteCypherFilterQuery request,
        CancellationToken ct)
    {
        // A missing cache entry means the world was never compiled for this branch and domain, so
        // the query fails before the engine is touched.
        var cached = _worldCache.Get(request.Branch, request.Domain);
        if (cached is null)
        {
            return Task.FromResult(Result.Failure<CypherFilterResult>(new Error(
                "Query.NotCompiled",
                $"Domain '{request.Domain}' on branch '{request.Branch}' has not been compiled. " +
                $"Call PUT /api/v1/branches/{request.Branch}/domains/{request.Domain}/world first.",
                ErrorType.Failure)));
        }

        try
        {
            var raw = cached.Engine.Execute(request.Cypher, request.Parameters, ct);
            // Classes and ids are taken from the raw rows before URIs are resolved, because URI
            // lookup works per harvested id.
            var (classes, byClass) = ExtractClassesAndIds(raw, cached.World);
            var urnByClass = ResolveUrns(byClass, cached.World);
            var result = new CypherFilterResult(raw.Columns, raw.Data, classes, byClass, urnByClass);
            return Task.FromResult(Result.Success(result));
        }
        catch (CypherSyntaxException ex)
        {
            return Task.FromResult(Result.Failure<CypherFilterResult>(new Error(
                "Query.SyntaxError", ex.Message, ErrorType.Failure)));
        }
        catch (SemanticException ex)
        {
            return Task.FromResult(Result.Failure<CypherFilterResult>(new Error(
                "Query.SemanticError", ex.Message, ErrorType.Failure)));
        }
        catch (NotSupportedException ex)
        {
            return Task.FromResult(Result.Failure<CypherFilterResult>(new Error(
                "Query.Unsupported", ex.Message, ErrorType.Failure)));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Task.FromResult(Result.Failure<CypherFilterResult>(new Error(
                "Query.ExecutionError", ex.Message, ErrorType.Problem)));
        }
    }

    /// <summary>
    /// Project the row stream into <c>{Class → distinct [entityId, ...]}</c> and the
    /// deterministic sorted list of class names touched. Archetype cells register their class
    /// without ids; other cells (scalars, null) are silently skipped.
    /// </summary>
    private static (IReadOnlyList<string> Classes, IReadOnlyDictionary<string, IReadOnlyList<int>> ByClass)
        ExtractClassesAndIds(QueryResult result, World world)
    {
        // The list keeps ids in first-seen order for output, and the set makes the duplicate check
        // constant-time, so the same entity in several rows or columns is listed once.
        var accumulator = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        var seen = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);

        foreach (var row in result.Data)
        foreach (var cell in row)
        {
            // Entity cells come either as direct refs or as the explicit map shape
            // `{entityId, typeId}`.
            if (TryExtractEntity(cell, world, out var typeLabel, out var entityId))
            {
                EnsureClass(accumulator, seen, typeLabel);
                // HashSet.Add returns false for a repeated id, so the list only grows on first
                // sight; rows [7, 3, 7] yield [7, 3].
                if (seen[typeLabel].Add(entityId))
                    accumulator[typeLabel].Add(entityId);
            }
            else if (TryExtractArchetype(cell, world, out var archetypeLabel))
            {
                // Archetype cells register the class with no entity ids, so it appears in
                // `CypherFilterResult.Classes` with an empty id list.
                EnsureClass(accumulator, seen, archetypeLabel);
            }
        }

        // Ordinal sorting makes the class list stable across runs regardless of dictionary
        // insertion order.
        var classes = accumulator.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray();
        var byClass = accumulator.ToDictionary(
            kvp => kvp.Key,
            kvp => (IReadOnlyList<int>)kvp.Value,
            StringComparer.Ordinal);
        return (classes, byClass);
    }

    /// <summary>
    /// Resolve every harvested entity id to its canonical URI via <see cref="World"/>.
    /// Ids the world doesn't know about are dropped rather than emitting empty strings.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyList<string>> ResolveUrns(
        IReadOnlyDictionary<string, IReadOnlyList<int>> byClass,
        World world)
    {
        var dict = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var (cls, ids) in byClass)
        {
            var urns = new List<string>(ids.Count);
            foreach (var id in ids)
            {
                // An id the world cannot map, or one that maps to null, is skipped, so a class's
                // URI list can be shorter than its id list.
                if (world.TryGetUri(id, out var uri) && uri is not null)
                    urns.Add(uri);
            }
            dict[cls] = urns;
        }
        return dict;
    }

    private static void EnsureClass(
        Dictionary<string, List<int>> accumulator,
        Dictionary<string, HashSet<int>> seen,
        string label)
    {
        // Both dictionaries are created together for a new label, which lets callers index
        // seen[label] and accumulator[label] without checks.
        if (!accumulator.ContainsKey(label))
        {
            accumulator[label] = new List<int>();
            seen[label] = new HashSet<int>();
        }
    }

    /// <summary>
    /// Best-effort archetype-row extraction. Mirrors <see cref="TryExtractEntity"/> so both
    /// cell encodings (direct <c>ArchetypeRef</c> and a <c>{ typeId }</c> map without an
    /// <c>entityId</c> key) surface the class name. Disambiguation against the entity form is
    /// by key presence.
    /// </summary>
    private static bool TryExtractArchetype(object cell, World world, out string label)
    {
        if (cell is ArchetypeRef aRef)
        {
            try
            {
                // An archetype id the world does not know throws ArgumentOutOfRangeException here;
                // that cell is treated as no match instead of failing the whole query.
                label = world.GetArchetypeById(aRef.ArchetypeId).Name;
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                label = string.Empty;
                return false;
            }
        }

        // A map that has an entityId key is left to the entity path, so a map never registers as
        // both an entity and an archetype.
        if (cell is IReadOnlyDictionary<string, object> map &&
            !map.ContainsKey("entityId") &&
            map.TryGetValue("typeId", out var typeIdRaw) &&
            typeIdRaw is string typeId)
        {
            label = typeId;
            return true;
        }

        label = string.Empty;
        return false;
    }

    /// <summary>
    /// Pull a typed entity reference out of a result cell. Accepts the
    /// <see cref="EntityRef"/> wrapper directly and the <c>{ entityId, typeId }</c>
    /// explicit-map shape. Numeric ids are tolerated in either form so callers don't have to
    /// special-case boxing of <c>int</c> vs <c>long</c>.
    /// </summary>
    private static bool TryExtractEntity(object cell, World world, out string label, out int entityId)
    {
        if (cell is EntityRef eRef)
        {
            try
            {
                // An entity whose archetype id is out of range is skipped without failing the
                // query.
                var arch = world.GetArchetypeById(eRef.ArchetypeId);
                label = arch.Name;
                entityId = eRef.EntityId;
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                label = string.Empty;
                entityId = 0;
                return false;
            }
        }

        // Both keys must be present, typeId must be a string, and the id must convert; otherwise
        // the map falls through and may still match as an archetype only if entityId is absent.
        if (cell is IReadOnlyDictionary<string, object> map &&
            map.TryGetValue("entityId", out var idRaw) &&
            map.TryGetValue("typeId", out var typeIdRaw) &&
            typeIdRaw is string typeId &&
            TryConvertEntityId(idRaw, world, out entityId))
        {
            label = typeId;
            return true;
        }

        label = string.Empty;
        entityId = 0;
        return false;
    }

    /// <summary>
    /// Coerce whatever shape the entity id arrived in to a <c>World</c>-resolvable <c>int</c>.
    /// Handles (in order): direct <c>int</c>, small <c>long</c>, canonical URI string
    /// (resolved via <see cref="World.UriToEntityIndex"/>), numeric string. Returns <c>false</c>
    /// for anything else — those are dropped rather than emitted as empty
    /// strings, matching the <see cref="ResolveUrns"/> contract.
    /// </summary>
    private static bool TryConvertEntityId(object? value, World world, out int id)
    {
        switch (value)
        {
            case int asInt:
                id = asInt;
                return true;
            // Only longs that fit in int are accepted, so a value such as 3000000000 is rejected
            // instead of wrapping to a negative id.
            case long asLong when asLong is >= int.MinValue and <= int.MaxValue:
                id = (int)asLong;
                return true;
            case string str:
            {
                // A string is first tried as a canonical URI, and only then parsed as a number, so
                // a URI that looks numeric resolves through the world index.
                if (world.UriToEntityIndex.TryGetValue(str, out var resolved))
                {
                    id = resolved;
                    return true;
                }
                if (int.TryParse(str, out var parsed))
                {
                    id = parsed;
                    return true;
                }
                break;
            }
        }

        id = 0;
        return false;
    }
}
