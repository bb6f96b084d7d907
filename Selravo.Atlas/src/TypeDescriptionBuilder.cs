/*
 * Builds the schema descriptions sent for archetypes and enum types, and compares two descriptions
 * by shape. Build first gathers every component claimed by a composite-entity binding. It then
 * walks the archetype's components in order, skipping those and others, and emits compound,
 * endpoint or scalar nodes. Type info recorded in the world sets the label, parent, kind and
 * endpoints. BuildEnum and Tombstone produce descriptions with no schema nodes. SameShape compares
 * everything except generation and t, recursing through nested fields.
 */
using Selravo.Atlas.Shared.Ingestion; using Selravo.Atlas.Shared.Model; namespace Selravo.Atlas.Presentation.Hubs; internal static class TypeDescriptionBuilder { internal static TypeDescriptionDto Build(World world,Archetype archetype,long t){int[] ids=archetype.ComponentIds;var consumed=new HashSet<int>();foreach(var cid in ids){if(world.TryGetCompositeEntityBinding(cid,out var bind)&&bind is not null)CollectMembers(world,bind,consumed);}
        // A component is skipped if its name starts with '@', if a composite binding claimed it,
        // or if it is a compound leaf; such leaves are described through their compound node's
        // fields.
        var nodes=new List<SchemaNodeDto>(ids.Length);bool hasSource=false;foreach(var cid in ids){var uri=world.Components.GetName(cid);if(uri.StartsWith('@')||consumed.Contains(cid))continue;if(world.TryGetCompoundLeafBinding(archetype,cid,out _,out _))continue;
            // A compound property becomes one node named after its URI's local part, with fields
            // built recursively from its descriptor.
            if(world.TryGetCompoundPropertyBinding(archetype,cid,out var pbind)&&pbind is not null){nodes.Add(CompoundNode(world,archetype,LocalName(uri),uri,pbind));continue;}
            // Relation endpoints emit as reserved-URI string fields.
            if(uri==AtlasVocabulary.Source||uri==AtlasVocabulary.Target){if(uri==AtlasVocabulary.Source)hasSource=true;nodes.Add(new SchemaNodeDto(uri==AtlasVocabulary.Source?"Source":"Target",uri,uri,XsdTypes.String,SchemaNodeKind.Endpoint,false,null,null));continue;}
            // Components without a column are dropped. The range comes from the world's declared
            // scalar range when present, otherwise from the column's CLR element type.
            var col=archetype.GetColumnUntyped(cid);if(col is null)continue;nodes.Add(new SchemaNodeDto(LocalName(uri),uri,uri,world.TryGetScalarPropertyRange(archetype,cid)??XsdFromClrType(col.ElementType),SchemaNodeKind.Scalar,false,null,world.TryGetComponentEnumType(archetype,cid)));}
        // Without recorded type info, the kind falls back to whether a Source component was seen,
        // and such a relationship gets empty endpoint lists.
        string? label=null;string? parent=null;EndpointsDto? endpoints=null;TypeKind kind;
        if(world.TryGetArchetypeTypeInfo(archetype.Name,out var info)&&info is not null){kind=info.IsRelationship?TypeKind.Relationship:TypeKind.Entity;label=info.Label;parent=info.ParentUri;if(info.IsRelationship)endpoints=new EndpointsDto(info.SourceTypes.ToArray(),info.TargetTypes.ToArray());}
        else{kind=hasSource?TypeKind.Relationship:TypeKind.Entity;if(kind==TypeKind.Relationship)endpoints=new EndpointsDto(Array.Empty<string>(),Array.Empty<string>());}
        // world.Generation stamps the description, while t passes through unchanged.
        return new TypeDescriptionDto(archetype.Name,label,kind,parent,endpoints,nodes.ToArray(),world.Generation,t,false,null);}

    /// <summary>
    /// Enum members are copied in order as key, name and label.
    /// </summary>
    internal static TypeDescriptionDto BuildEnum(World world,EnumTypeInfo info,long t)
        => new(info.Uri,info.Label,TypeKind.Enum,null,null,Array.Empty<SchemaNodeDto>(),world.Generation,t,false,new EnumTypeDto(info.KeyType,info.Members.Select(m=>new EnumMemberDto(m.Key,m.Name,m.Label)).ToArray()));

    /// <summary>
    /// Keeps only the URI, kind, generation and t, with an empty schema and Deleted set to true.
    /// </summary>
    internal static TypeDescriptionDto Tombstone(string typeUri,TypeKind kind,long generation,long t)=>new(typeUri,null,kind,null,null,Array.Empty<SchemaNodeDto>(),generation,t,true,null);
    /// <summary>
    /// Endpoint lists are compared in order, so the same types listed in a different order count as
    /// a change.
    /// </summary>
    internal static bool SameShape(TypeDescriptionDto a,TypeDescriptionDto b){if(a.TypeUri!=b.TypeUri||a.Label!=b.Label||a.Kind!=b.Kind||a.ParentUri!=b.ParentUri||a.Deleted!=b.Deleted)return false;if((a.Endpoints is null)!=(b.Endpoints is null))return false;if(a.Endpoints is not null&&b.Endpoints is not null&&(!a.Endpoints.SourceTypes.AsSpan().SequenceEqual(b.Endpoints.SourceTypes)||!a.Endpoints.TargetTypes.AsSpan().SequenceEqual(b.Endpoints.TargetTypes)))return false;if(!SameEnum(a.EnumType,b.EnumType))return false;return SameNodes(a.Schema,b.Schema);}
    /// <summary>
    /// Both null counts as equal and exactly one null does not; members must match pairwise in
    /// order.
    /// </summary>
    private static bool SameEnum(EnumTypeDto? a,EnumTypeDto? b){if(a is null||b is null)return a is null&&b is null;if(a.KeyType!=b.KeyType||a.Members.Length!=b.Members.Length)return false;for(int i=0;i<a.Members.Length;i++)if(a.Members[i].Key!=b.Members[i].Key||a.Members[i].Name!=b.Members[i].Name||a.Members[i].Label!=b.Members[i].Label)return false;return true;}
    /// <summary>
    /// Nodes are compared position by position, recursing into Fields, so a reordering counts as a
    /// difference.
    /// </summary>
    private static bool SameNodes(SchemaNodeDto[]? a,SchemaNodeDto[]? b){if(a is null||b is null)return a is null&&b is null;if(a.Length!=b.Length)return false;for(int i=0;i<a.Length;i++){var x=a[i];var y=b[i];if(x.Name!=y.Name||x.Uri!=y.Uri||x.Column!=y.Column||x.TypeUri!=y.TypeUri||x.EnumTypeUri!=y.EnumTypeUri||x.Kind!=y.Kind||x.IsTimeAxis!=y.IsTimeAxis||!SameNodes(x.Fields,y.Fields))return false;}return true;}
    /// <summary>
    /// A member that is a compound property contributes all its leaf ids and is not searched
    /// further; a member that is a nested composite recurses instead.
    /// </summary>
    private static void CollectMembers(World world,CompositeEntityBinding binding,HashSet<int> into){foreach(var cid in binding.MemberToComponentId.Values){into.Add(cid);if(world.TryGetCompoundPropertyBinding(cid,out var nb)&&nb is not null){foreach(var m in nb.LeafPathToCompId.Values)into.Add(m);continue;}if(world.TryGetCompositeEntityBinding(cid,out var nested)&&nested is not null)CollectMembers(world,nested,into);}}
    private static SchemaNodeDto CompoundNode(World world,Archetype archetype,string name,string uri,CompoundPropertyBinding binding)=>new(name,uri,null,binding.Descriptor.Uri,SchemaNodeKind.Compound,false,CompoundFields(world,archetype,binding,binding.Descriptor,null),null);
    /// <summary>
    /// Leaf paths are dot-joined from the top, so field b inside nested field a has the path a.b.
    /// That path finds the leaf component, whose name fills the column and whose enum type is
    /// looked up; an unbound leaf gets null for both.
    /// </summary>
    private static SchemaNodeDto[] CompoundFields(World world,Archetype archetype,CompoundPropertyBinding binding,CompoundTypeDescriptor descriptor,string? prefix){var fields=new List<SchemaNodeDto>(descriptor.Fields.Length);foreach(var f in descriptor.Fields){var fp=prefix is null?f.Name:prefix+"."+f.Name;if(f.NestedCompound is not null){fields.Add(new SchemaNodeDto(f.Name,null,null,f.NestedCompound.Uri,SchemaNodeKind.Compound,f.IsTimeAxis,CompoundFields(world,archetype,binding,f.NestedCompound,fp),null));continue;}var leaf=binding.LeafPathToCompId.TryGetValue(fp,out var lc);fields.Add(new SchemaNodeDto(f.Name,null,leaf?world.Components.GetName(lc):null,f.TypeUri,SchemaNodeKind.Scalar,f.IsTimeAxis,null,leaf?world.TryGetComponentEnumType(archetype,lc):null));}return fields.ToArray();}
    /// <summary>
    /// CLR types not listed here, such as decimal, fall back to the XSD string type.
    /// </summary>
    private static string XsdFromClrType(Type element)=>element==typeof(double)?"http://www.w3.org/2001/XMLSchema#double":element==typeof(long)?"http://www.w3.org/2001/XMLSchema#long":element==typeof(bool)?"http://www.w3.org/2001/XMLSchema#boolean":element==typeof(int)?"http://www.w3.org/2001/XMLSchema#int":element==typeof(float)?"http://www.w3.org/2001/XMLSchema#float":element==typeof(DateTime)?"http://www.w3.org/2001/XMLSchema#dateTime":"http://www.w3.org/2001/XMLSchema#string";
    /// <summary>
    /// Returns the text after the last '#', '/' or ':', so ns#speed gives speed; a URI with no
    /// separator, or one ending in a separator, is returned whole.
    /// </summary>
    private static string LocalName(string uri){int i=uri.LastIndexOfAny(['#','/',':']);return i<0||i==uri.Length-1?uri:uri[(i+1)..];}
}
