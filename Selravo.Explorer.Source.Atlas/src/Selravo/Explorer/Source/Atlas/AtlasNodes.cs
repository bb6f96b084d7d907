using System;

namespace Selravo.Explorer.Source.Atlas;

/// <summary>A branch or domain of a connection (no element yet).</summary>
public sealed record AtlasWorld(string Branch, string Domain);

/// <summary>An element type (an OWL class within a branch and domain).</summary>
public sealed record AtlasType(string Uri, string Label, string ParentTypeUri);

/// <summary>A single identity of a type: an element with an identity spec.</summary>
public sealed record AtlasInstance(string ElementId, string TypeUri, string Label);

/// <summary>A property (measure) Atlas knows for a type.</summary>
public sealed record AtlasMeasure(string PropertyUri, string Label, AtlasMeasureKind Kind);

/// <summary>A relationship between two concrete elements, traversed one hop as the user expands.</summary>
public sealed record AtlasRelationship(string RelationshipTypeUri, string TargetElementId);

/// <summary>A relationship kind, used when traversing a single hop.</summary>
public sealed record AtlasRelationshipType(string Uri, bool IsContainment);

/// <summary>A relationship target returned by a one-hop traversal.</summary>
public sealed record AtlasEdgeTarget(string RelationshipTypeUri, string TargetElementId);
