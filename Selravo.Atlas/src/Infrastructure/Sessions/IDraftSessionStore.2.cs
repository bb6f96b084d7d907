/*
 * Persists draft sessions: it loads the full index, upserts one session, or removes one by
 * identity and branch.
 */
namespace Selravo.Atlas.Infrastructure.Sessions;

public interface IDraftSessionStore
{
    DraftSessionIndex LoadAll();

    void Upsert(DraftSession session);

    bool Remove(string identityId, string targetBranch);
}
