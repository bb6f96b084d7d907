/*
 * Stores named Cypher views per domain. Listing and lookup by id are synchronous, while create,
 * update and delete are asynchronous and return nullable records or a bool.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Selravo.Atlas.Infrastructure.Views;

public interface IViewStore
{
    IReadOnlyList<ViewRecord> ListByDomain(string domain);
    ViewRecord? GetById(System.Guid id);
    Task<ViewRecord?> CreateAsync(string domain, string name, string cypher, CancellationToken ct);
    Task<ViewRecord?> UpdateAsync(System.Guid id, string name, string cypher, CancellationToken ct);
    Task<bool> DeleteAsync(System.Guid id, CancellationToken ct);
}
