/*
 * Exposes the commit identity of the current draft reader; it is nullable, so it can be absent.
 */
namespace Selravo.Atlas.Infrastructure.Sessions;

public interface IDraftReaderIdentityAccessor
{
    CommitIdentity? Current { get; }
}
