using Selravo.Core.Configuration.Migration;

namespace Selravo.Core.Configuration.Migration;

/// <summary>The outcome of migrating one document to the shipped version.</summary>
/// <param name="Json">The document after migration.</param>
/// <param name="VersionBefore">The version the document stated before migration.</param>
/// <param name="VersionAfter">The version the document states after migration.</param>
/// <param name="Kind">What was done to the document.</param>
public sealed record MigratedDocument(
    string          Json,
    SemVer          VersionBefore,
    SemVer          VersionAfter,
    DocumentChangeKind Kind
)
{
    /// <summary>Whether the document was actually changed.</summary>
    public bool Moved => Kind != DocumentChangeKind.Unchanged;
}
