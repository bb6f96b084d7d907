using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Application.V2;

/// <summary>
/// A property key plus its (non-patch) metadata update, for the batch path
/// (ADR-060 §10). The update body is only valid as part of an addressed item —
/// the property is identified by <see cref="Name"/>, so the body's own
/// <c>Name</c> field is unused here.
/// </summary>
public record PropertyUpdateItem(
    string Name,
    UpdatePropertyApiRequest Update
);
