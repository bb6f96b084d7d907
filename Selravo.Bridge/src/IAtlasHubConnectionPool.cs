/*
 * Hands out leases on clients, keyed by branch and domain.
 */
namespace Selravo.Bridge;

public interface IAtlasHubConnectionPool
{
    IAtlasHubConnectionLease Borrow(string branch, string domain);
}
