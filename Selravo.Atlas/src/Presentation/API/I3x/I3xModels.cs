/*
 * Positional records carry namespace, object type, relationship type and capability data as
 * immutable values that are compared by their contents rather than by reference.
 */
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Selravo.Atlas.Presentation.API.I3x;

public sealed record I3xQueryCapabilities(bool History);
public sealed record I3xUpdateCapabilities(bool Current, bool History);
public sealed record I3xSubscribeCapabilities(bool Stream);

public sealed record I3xNamespace(
    string Uri,
    string DisplayName);

/// <summary>
/// Related defaults to null, so an object type can be created without giving any related types.
/// </summary>
public sealed record I3xObjectType(
    string ElementId,
    string DisplayName,
    string NamespaceUri,
    string SourceTypeId,
    string Version,
    JsonObject Schema,
    I3xObjectTypeRelated? Related = null);

public sealed record I3xObjectTypeRelated(
    string RelationshipType,
    IReadOnlyList<string> Types);

public sealed record I3xRelationshipType(
    string ElementId,
    string DisplayName,
    string NamespaceUri,
    string RelationshipId,
    string ReverseOf);
