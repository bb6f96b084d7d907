using Selravo.Core.Domain.Abstractions;
using Selravo.Core.Domain.Storage;
using Selravo.Pulse.Domain.Gage;
using Selravo.Pulse.Presentation.Mapping.Gage;
using Selravo.Pulse.Shared.Gage;

namespace Selravo.Pulse.Application.Gage;

/// <summary>
/// The shared orchestration path for policy CRUD. Each policy family differs only in entity name,
/// the request-to-entity factory, and the concrete storage type, which the caller supplies. The get,
/// the upsert that preserves the creation time, and the delete are identical and live here once.
/// </summary>
internal static class GagePolicyOperations
{
    public static async Task<Result<List<GagePolicyDto>>> GetAllAsync<TPolicy>(
        IStorage<TPolicy, string> store) where TPolicy : GagePolicy
    {
        var policies = await store.GetAllAsync();
        return Result.Success(policies.Select(GagePolicyDtoMapper.ToDto).ToList());
    }

    public static async Task<Result<GagePolicyDto>> GetAsync<TPolicy>(
        IStorage<TPolicy, string> store,
        string id,
        string entity) where TPolicy : GagePolicy
    {
        var policy = await store.GetAsync(id);
        return policy is null
            ? Result.Failure<GagePolicyDto>(Error.EntityNotFound(entity, id))
            : Result.Success(GagePolicyDtoMapper.ToDto(policy));
    }

    public static async Task<Result<GagePolicyDto>> UpsertAsync<TPolicy>(
        IStorage<TPolicy, string> store,
        string id,
        GagePolicyRequest request,
        DateTime now,
        Func<string, GagePolicyRequest, DateTime, DateTime, TPolicy> create)
        where TPolicy : GagePolicy
    {
        var existing = await store.GetAsync(id);
        // The creation time is carried over from the stored entity when one exists, so an update
        // never resets CreatedAt; a new entity gets both stamps from the same now.
        var policy = create(id, request, existing?.CreatedAt ?? now, now);
        if (existing is null)
        {
            // Add or update is chosen from the read just above; two concurrent upserts of a new id
            // can both take the add path.
            await store.AddAsync(policy);
        }
        else
        {
            await store.UpdateAsync(policy);
        }
        return Result.Success(GagePolicyDtoMapper.ToDto(policy));
    }

    public static async Task<Result> DeleteAsync<TPolicy>(
        IStorage<TPolicy, string> store,
        string id,
        string entity) where TPolicy : GagePolicy
    {
        // "[default]" is a reserved id; deleting it is refused with Conflict.
        if (id == "[default]")
        {
            return Result.Failure(Error.Conflict);
        }
        var existing = await store.GetAsync(id);
        if (existing is null)
        {
            // A missing id reports NotFound instead of succeeding, so deletes are not idempotent
            // to callers.
            return Result.Failure(Error.EntityNotFound(entity, id));
        }
        await store.DeleteAsync(id);
        return Result.Success();
    }
}
