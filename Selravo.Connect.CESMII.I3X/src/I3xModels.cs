using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selravo.Connect.CESMII.I3X
{
    /// <summary>Wire envelope for a single-result success response: <c>{ "success": bool, "result": T }</c>.</summary>
    public sealed record I3xSuccessResponse<T>
    {
        /// <summary>Whether the server accepted the request (i3X errors often come back with HTTP 207 + <c>success:false</c>).</summary>
        public bool Success { get; init; }
        /// <summary>The endpoint-specific payload (e.g. <see cref="I3xServerInfo"/> for <c>/info</c>).</summary>
        public T? Result { get; init; }
    }

    /// <summary>Wire envelope for a bulk response (207 Multi-Status, but still present on 200): results in request order, each with its own success flag.</summary>
    public sealed record I3xBulkResponse<T>
    {
        /// <summary>Overall envelope status - this reader does not act on it (only the per-item flags in <see cref="I3xBulkResultItem{T}"/> matter).</summary>
        public bool Success { get; init; }
        /// <summary>Per-item results in the same order as the request items (NOT keyed by id - there are no result-id fields).</summary>
        public List<I3xBulkResultItem<T>> Results { get; init; }
    }

    /// <summary>One item in a bulk response: <c>{ "success", "elementId", "subscriptionId", "result" }</c>. Failures appear here, not at envelope level.</summary>
    public sealed record I3xBulkResultItem<T>
    {
        /// <summary>Whether this item succeeded.</summary>
        public bool Success { get; init; }
        /// <summary>The objects endpoint (<c>/objects/value</c>, <c>/objects/history</c>) sets this; subscriptions endpoints leave it null (they use <see cref="SubscriptionId"/> instead).</summary>
        public string? ElementId { get; init; }
        /// <summary>The subscriptions endpoints set this; <c>/objects/*</c> endpoints leave it null (they use <see cref="ElementId"/> instead).</summary>
        public string? SubscriptionId { get; init; }
        /// <summary>The endpoint-specific payload (e.g. <see cref="I3xVqt"/> for <c>/objects/value</c>).</summary>
        public T? Result { get; init; }
    }

    /// <summary>
    /// <c>/info</c> payload. <see cref="SpecVersion"/> is the i3X specification version this server
    /// implements (for example "1.0-Beta"). Useful to verify a server's behavior against
    /// a specification revision.
    /// </summary>
    public sealed record I3xServerInfo
    {
        /// <summary>e.g. "1.0-Beta" - useful to verify a server against a specific spec revision.</summary>
        public string? SpecVersion { get; init; }
        /// <summary>The server's self-reported name (diagnostics only).</summary>
        public string? ServerName { get; init; }
        /// <summary>The server's own version (diagnostics only - unrelated to <see cref="SpecVersion"/>).</summary>
        public string? ServerVersion { get; init; }
    }

    /// <summary>
    /// ObjectInstance per the i3X OpenAPI spec: the item a namespace/type/parent query
    /// returns (NO value - see <see cref="I3xVqt"/> for that). i3X requires all of
    /// elementId, displayName, typeElementId, parentId, isComposition.
    /// </summary>
    public sealed record I3xObjectInstance
    {
        /// <summary>Opaque server-assigned id - the value used for all value/history/subscription reads.</summary>
        public string ElementId { get; init; } = "";
        /// <summary>Human-readable name, published verbatim as the Atlas tag name.</summary>
        public string DisplayName { get; init; } = "";
        /// <summary>The object's type (e.g. "Tag", "AnalogItem" - server-defined). Used to optionally filter the top-level list.</summary>
        public string TypeElementId { get; init; } = "";
        /// <summary>Set to the root's <see cref="DisplayName"/> for children of the synthetic type root; null for the type root itself.</summary>
        public string? ParentId { get; init; }
        /// <summary>True for composite objects (a nested measurement tree - the CESMII shape). Drives the three expansion modes.</summary>
        public bool IsComposition { get; init; }
    }

    /// <summary>
    /// VQT value payload: <c>{ "value": ..., "quality": "Good", "timestamp": "<date-time>" }</c>. The wrapper
    /// maps this into an <c>AtlasValueSample</c> (using the spec's 'quality' terms:
    /// Good/GoodNoData/Uncertain/Bad/etc.).
    /// </summary>
    public sealed record I3xVqt
    {
        /// <summary>The primitive value as JSON (number, string, bool - or null). A composite object's value has no single representation, so <see cref="I3xCurrentValueResult"/> carries composite values as raw JSON; this path is the primitive one.</summary>
        public object? Value { get; init; }
        /// <summary>i3X quality term: "Good", "GoodNoData", "Uncertain", "Bad", etc. Defaults to "Good" when omitted.</summary>
        public string Quality { get; init; } = "Good";
        /// <summary>Seconds-with-fraction form ("2026-07-18T10:00:01.750Z").</summary>
        public string Timestamp { get; init; } = "";
    }

    /// <summary>
    /// One leaf-shaped reading, QUALITY-AWARE: a primitive leaf carries its VQT and is addressed
    /// by its OWN elementId (the composite's canonical child path); a composite object's value has
    /// no single representation, so it carries <see cref="IsComposition"/> and its raw result JSON.
    /// This is what lets <c>instance/bind.read</c> observe a real quality and timestamp per
    /// element.
    /// </summary>
    public sealed record I3xCurrentValueResult
    {
        /// <summary>True when this reads a composite object: it has no single representation, so <see cref="Value"/> is the object as raw JSON and the caller names the leaves.</summary>
        public bool IsComposition { get; init; }
        /// <summary>Primitive object: the value (number, string, bool, or null). Composite object: the raw JSON (<c>JsonElement</c>). No value at all (a server path the best-effort resolver could not reach): null, with <see cref="Quality"/> = BadNotFound.</summary>
        public object? Value { get; init; }
        /// <summary>i3X quality term of the reading (Good, GoodNoData, Uncertain, Bad*) - carried onto the Atlas sample's StatusCode so downstream can gate on it. Defaults to "Good" only when the server omitted the field (spec-conformant servers always send one).</summary>
        public string Quality { get; init; } = "Good";
        /// <summary>Source timestamp exactly as the server sent it (ISO-8601): for a selected point, the point's own time - the leaves of one value_query call differ - for a composite, the server's own latest pass. "" leaves the stamp to the additive on the wrapper's clock.</summary>
        public string Timestamp { get; init; } = "";
    }
}
