namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// An inverse projection entry: which relationship properties on which
/// bucket-member elements this element should appear as targets of.
/// Produced at bucket-import time by reversing the bucket annex's
/// outbound <c>&lt;bucket:objectProperty&gt;</c> entries.
/// <para>
/// The natural French-codelist case: a letter that declares
/// <c>bucket:membersOf</c> the <c>contentListForms</c> list.
/// The bucket annex declares an outbound property named
/// <c>contentFix</c>. Until the bucket
/// is imported, the corresponding property on the import element
/// itself is very often missing (a minimal in the bucket source
/// can be a stub with no <c>contentFix</c> line). The bucket annex
/// also carries <c>&lt;object sys:objectId="11654"&gt;&lt;contentFix&gt;11650&lt;/contentFix&gt;&lt;/object&gt;</c> — the
/// outbound triple <c>(11654, contentFix, 11650)</c>. The reciprocal above
/// produces an inverse-projection entry so each time letter inherits
/// the property values declared against it without having to duplicate
/// the data on the source side.
/// </para>
/// <para>
/// At ingest, this projection is also surfaced as an inverse-reference
/// catalogue entry (see <c>BucketReader.EnumerateInverseCatalogueEntries</c>)
/// so <c>BACKLINKS bucket-7 ON X</c> mirrors what <c>LINKS OUT</c>
/// would have produced on the letter — the bucket's
/// contribution to the integral information space, queryable without
/// touching the per-file column store. Both surfaces read the same
/// source declaration.
/// </para>
/// </summary>
/// <param name="PropertyUri">
/// The Selravo URI that names the relationship property (matches the
/// outbound <c>&lt;bucket:objectProperty&gt;</c> URI, e.g. the URI of the <c>contentFix</c>
/// property). Always a property URI in the canonical (<c>sys:</c>) namespace as
/// emitted by Selravo's serializer — the bucket source may use a
/// different Turtle prefix but the URI itself is preserved verbatim.
/// </param>
/// <param name="IsObjectProperty">
/// For PR-A this is always <c>true</c>: inverse projection only
/// makes sense for properties that relate two objects. Carried as a
/// field rather than implied so the mirror's per-letter validation
/// can assert the type at the back-merge boundary if we ever extend
/// the feature to data properties (which would land on the
/// import element's own <c>properties</c> dict instead).
/// </param>
/// <param name="InverseOf">
/// The id of the bucket-member element the property is declared on
/// (e.g. the id of a bucket-member declaring
/// <c>contentFix</c>). Recorded for the catalogue's <c>InverseOf</c>
/// slot and for the doctor's diagnostics.
/// </param>
public sealed record InverseProjection(
    string PropertyUri,
    bool IsObjectProperty,
    string InverseOf);
