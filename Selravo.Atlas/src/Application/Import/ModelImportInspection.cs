/*
 * Holds an import inspection's scope, items and per-entry errors, and checks that a name is one
 * plain path segment.
 */
using Selravo.Atlas.Infrastructure.Persistence;

namespace Selravo.Atlas.Application.Import;

public sealed record ModelImportError(string Entry, string Name, string Message);

public sealed record ModelImportInspection(
    ImportScope Scope,
    IReadOnlyList<ModelImportItem> Items,
    IReadOnlyList<ModelImportError> Errors
);

internal static class ModelNames
{
    /// <summary>
    /// Both slash styles are rejected on every platform; any other forbidden characters depend on
    /// the current OS.
    /// </summary>
    public static bool IsPlainSegment(string name) =>
        !string.IsNullOrWhiteSpace(name)
        && name != "."
        && name != ".."
        && name.IndexOfAny(['/', '\\']) < 0
        && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
}
