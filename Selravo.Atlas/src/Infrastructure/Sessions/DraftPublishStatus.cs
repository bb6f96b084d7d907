/*
 * Lists four outcomes of publishing a draft: published, nothing to publish, invalid and
 * conflicted.
 */
using Selravo.Atlas.Infrastructure.Persistence.Validation;

namespace Selravo.Atlas.Infrastructure.Sessions;

public enum DraftPublishStatus
{
    Published,
    NothingToPublish,
    Invalid,
    Conflicted
}
