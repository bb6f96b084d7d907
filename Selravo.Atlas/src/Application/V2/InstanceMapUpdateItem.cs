using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Application.V2;

/// <summary>
/// An instance map id plus its update, for the batch path. The instance map
/// is identified by <see cref="Id"/>.
/// </summary>
public record InstanceMapUpdateItem(
    string Id,
    UpdateInstanceMapApiRequest Update
);
