namespace Selravo.Atlas.Shared.Model;

/// <summary>
/// AtlasVocabulary - pure static class.
/// URIs for the ontology-agnostic primitives compiled as C# types.
/// </summary>
public static class AtlasVocabulary
{
    // Shared base
    public const string BaseUri = "urn:atlas:";

    // Namespace roots for model-derived URIs
    public const string OntologyBase = "urn:atlas:ontology:";
    /// <summary>
    /// Each namespace root ends in a colon, so a local name can be concatenated directly.
    /// </summary>
    public const string InstanceBase = "urn:atlas:instance:";
    public const string VocabBase = "urn:atlas:vocab:";

    // Primitive classes from Model assembly
    public const string NodeBase = "urn:atlas:vocab:NodeBase";
    public const string EdgeBase = "urn:atlas:vocab:EdgeBase";
    public const string RelationshipBase = "urn:atlas:vocab:RelationshipBase";
    public const string ContainsBase = "urn:atlas:vocab:ContainsBase";
    public const string FunctionLibrary = "urn:atlas:vocab:FunctionLibrary";
    public const string CSharpFunctionImpl = "urn:atlas:vocab:CSharpFunctionImplementation";
    public const string AtlasBody = "urn:atlas:vocab:body";  // Atlas-specific body annotation

    // FNO vocabulary (Function Ontology standard)
    public const string FnoBase = "https://w3id.org/function/ontology#";
    public const string FnoFunction = "https://w3id.org/function/ontology#Function";
    public const string FnoParameter = "https://w3id.org/function/ontology#Parameter";
    public const string FnoOutput = "https://w3id.org/function/ontology#Output";
    public const string FnoMapping = "https://w3id.org/function/ontology#Mapping";
    public const string FnoExpects = "https://w3id.org/function/ontology#expects";
    public const string FnoReturns = "https://w3id.org/function/ontology#returns";
    public const string FnoPredicate = "https://w3id.org/function/ontology#predicate";
    public const string FnoType = "https://w3id.org/function/ontology#type";
    public const string FnoRequired = "https://w3id.org/function/ontology#required";
    public const string FnoFunctionLink = "https://w3id.org/function/ontology#function";
    public const string FnoImplementation = "https://w3id.org/function/ontology#implementation";

    // Property Configuration vocabulary
    public const string PropertyConfiguration = "urn:atlas:vocab:PropertyConfiguration";
    public const string BoundStrategy = "urn:atlas:vocab:BoundStrategy";
    public const string CalculatedStrategy = "urn:atlas:vocab:CalculatedStrategy";
    public const string StaticStrategy = "urn:atlas:vocab:StaticStrategy";
    public const string NullStrategy = "urn:atlas:vocab:NullStrategy";
    public const string ConfiguresProperty = "urn:atlas:vocab:configuresProperty";
    public const string ConfigStrategy = "urn:atlas:vocab:strategy";
    public const string StrategyFunctionUri = "urn:atlas:vocab:function";
    public const string StrategyArguments = "urn:atlas:vocab:arguments";
    public const string StaticValue = "urn:atlas:vocab:staticValue";
    public const string ArgParameterName = "urn:atlas:vocab:argParameterName";
    public const string ArgOrder = "urn:atlas:vocab:argOrder";
    public const string ArgLiteralValue = "urn:atlas:vocab:argLiteralValue";
    public const string ArgPropertyUri = "urn:atlas:vocab:argPropertyUri";
    public const string ArgInstanceUri = "urn:atlas:vocab:argInstanceUri";
    public const string LiteralArgument = "urn:atlas:vocab:LiteralArgument";
    public const string PropertyRefArgument = "urn:atlas:vocab:PropertyRefArgument";
    public const string InstancePattern = "urn:atlas:vocab:InstancePattern";
    public const string LiteralField = "urn:atlas:vocab:LiteralField";
    public const string RangeField = "urn:atlas:vocab:RangeField";

    // Class hierarchy
    public const string SubClassOf = "urn:atlas:vocab:subClassOf";

    // Strategy tree vocabulary
    public const string StaticStrategyNode = "urn:atlas:vocab:StaticStrategyNode";
    public const string BoundStrategyNode = "urn:atlas:vocab:BoundStrategyNode";
    public const string CalculatedStrategyNode = "urn:atlas:vocab:CalculatedStrategyNode";
    public const string NullStrategyNode = "urn:atlas:vocab:NullStrategyNode";
    public const string CompositeStrategyNode = "urn:atlas:vocab:CompositeStrategyNode";
    public const string ReferenceStrategyNode = "urn:atlas:vocab:ReferenceStrategyNode";

    public const string ReferenceInstanceUriComponent = "@strategy:refInstanceUri";
    public const string ReferencePropertyUriComponent = "@strategy:refPropertyUri";


    // Strategy props — flattened KV approach. Type derived from predicate URI presence.
    public const string HasStrategyPrefix = "urn:atlas:vocab:hasStrategy:";
    public const string HasPropertyConfig = "urn:atlas:vocab:hasPropertyConfig";

    // Process-node generic source/target slots.
    public const string Source = "urn:atlas:vocab:Source";
    public const string Target = "urn:atlas:vocab:Target";

    // Compound-property vocabulary — analogous to BoundStrategy for slot-type compound properties
    public const string BindingPath = "urn:atlas:vocab:bindingPath";
    public const string CompoundPropertyType = "urn:atlas:vocab:CompoundPropertyType";
    public const string FieldSequence = "urn:atlas:vocab:fieldSequence";
    public const string TimeAxisField = "urn:atlas:vocab:timeAxisField";

    // Enum-property vocabulary
    public const string EnumerationType = "urn:atlas:vocab:EnumerationType";
    public const string EnumKeyType = "urn:atlas:vocab:enumKeyType";
    public const string EnumMembers = "urn:atlas:vocab:enumMembers";
    public const string EnumKey = "urn:atlas:vocab:enumKey";
    public const string EnumName = "urn:atlas:vocab:enumName";
    public const string EnumType = "urn:atlas:vocab:enumType";

    // Traversal vocabulary — declared on relationship ontologies as reusable
    // traversal pseudo-properties. The pseudo-property URI is constructed as
    // `<rel-class-uri>/<TraversalSegment>`; the segment is shared across all
    // inverse-capable relationship classes (e.g. /ownedBy/traversal,
    // /contains/traversal). Forward instances populate the pseudo-property
    // with CompoundValue(targetNodeUris: string[]); inverse instances populate
    // it with CompoundValue(sourceNodeUris: string[]); both populate
    // EdgeInstanceUri, arriving/departingTime, classUri. Discriminate via
    // hasPropertyConfig(traversal) + which array is non-null.
    public const string TraversalProperty = "urn:atlas:vocab:traversalProperty";
    /// <summary>
    /// Segment appended after a slash by TraversalPropertyUri, so "urn:atlas:vocab:contains"
    /// becomes "urn:atlas:vocab:contains/traversal". Renaming it changes every traversal
    /// pseudo-property URI.
    /// </summary>
    public const string TraversalSegment = "traversal";
    public const string InverseName = "urn:atlas:vocab:inverseName";
    public const string InverseProperty = "urn:atlas:vocab:inverseProperty";

    /// <summary>Class-level marker: the relationship has no per-instance field — every instance exposes the same set of traversal pseudo-properties.</summary>
    public const string IsAbstract = "urn:atlas:vocab:isAbstract";

    /// <summary>The traversal pseudo-property URI for a relationship class — `<rel-class-uri>/traversal`. Forward instances populate forward-direction pseudo-property values; inverse instances populate inverse-direction pseudo-property values.</summary>
    public static string TraversalPropertyUri(string relationshipClassUri) =>
        relationshipClassUri + "/" + TraversalSegment;

    /// <summary>The pseudo-property URI for a named inverse — `<rel-class-uri-prefix>:<inverseName>`. Used as the `inverseProperty` value carried on a derived or serialization row, naming the surfaced inverse-side traversal pseudo-property.</summary>
    public static string InversePropertyUri(string relationshipClassUri, string inverseName)
    {
        // Takes everything up to and including the last colon, so "urn:atlas:vocab:ownedBy" with
        // inverse name "owns" gives "urn:atlas:vocab:owns". With no colon, LastIndexOf returns -1,
        // the slice is empty and the result is the bare inverse name.
        var colonIdx = relationshipClassUri.LastIndexOf(':');
        return relationshipClassUri[..(colonIdx + 1)] + inverseName;
    }

    /// <summary>Per-output-field records marking output columns that mirror an input field (and the reverse). Each record names one input column (urn:atlas:vocab:sourceField → field instance) and one output column (urn:atlas:vocab:targetField → field instance).</summary>
    public const string OutputFieldLinksToInputField = "urn:atlas:vocab:OutputFieldLinksToInputField";
    public const string SourceField = "urn:atlas:vocab:sourceField";
    public const string TargetField = "urn:atlas:vocab:targetField";

    /// <summary>
    /// Distinct from FnoParameter; the two URIs are in different namespaces.
    /// </summary>
    public const string Parameter = "urn:atlas:vocab:Parameter";

    // Normalization-anchor vocabulary
    public const string ContributesToNormalizationAnchor = "urn:atlas:vocab:contributesToNormalizationAnchor";
    public const string NormalizationAnchor = "urn:atlas:vocab:NormalizationAnchor";
}
