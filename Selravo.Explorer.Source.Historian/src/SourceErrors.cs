/*
 * Builds domain errors for a source that is missing or already exists, both using the entity name
 * "Source" and the given source id.
 */
namespace Selravo.Explorer.Source.Historian;

internal static class SourceErrors
{
    public static Selravo.Core.Domain.Abstractions.Error NotFound(string sourceId)
        => Selravo.Core.Domain.Abstractions.Error.EntityNotFound("Source", sourceId);

    public static Selravo.Core.Domain.Abstractions.Error AlreadyExists(string sourceId)
        => Selravo.Core.Domain.Abstractions.Error.EntityAlreadyExists("Source", sourceId);
}
