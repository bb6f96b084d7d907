/*
 * Private nested records hold the data that WorldBuilder's methods pass between each other: each
 * archetype's property definitions with its pins, the compound and composite binding plans from
 * component registration, alias-to-target id pairs for resolved references, platform metadata
 * references with their paths, and function targets. The records carry data only, apart from a pin
 * lookup and a qualified method name.
 */
using Microsoft.CodeAnalysis;
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Infrastructure.Persistence.Models;


namespace Selravo.Atlas.Infrastructure.Compilation;

public static partial class WorldBuilder
{
    private sealed partial record ArchetypePropertySet(
        string ArchetypeUri,
        IReadOnlyList<PropertyDefinition> Properties,
        bool IsRelationship,
        IReadOnlyList<PropertyPin> Pins)
    {
        /// <summary>
        /// Scans the pins in order with a case-sensitive ordinal comparison, so URIs differing only
        /// in case don't match; an empty Pins list yields false.
        /// </summary>
        public bool PinsProperty(string propertyUri)
        {
            foreach (var pin in Pins) {
                if (string.Equals(pin.PropertyUri, propertyUri, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }
    }

    private sealed record ComponentRegistrationResult(
        System.Collections.Generic.List<CompoundBindingPlan> CompoundPlans,
        System.Collections.Generic.List<CompositeBindingPlan> CompositePlans);

    private sealed record CompoundBindingPlan(
        string PropertyUri,
        CompoundTypeDescriptor Descriptor,
        IReadOnlyList<(string Path, string KindKey, Type ClrType)> Leaves,
        bool IsStaticStored);

    private sealed record CompositeBindingPlan(
        string PropertyUri,
        CompoundTypeDescriptor Descriptor,
        IReadOnlyList<(string MemberUri, string ValueKindKey)> Members);

    private readonly record struct ResolvedReference(
        int AliasEntityId,
        int AliasComponentId,
        int TargetEntityId,
        int TargetComponentId);

    private sealed record PlatformReferenceCache(
        IReadOnlyList<MetadataReference> References,
        IReadOnlySet<string> Paths);

    private readonly partial record struct FunctionTarget(string Namespace, string ClassName, string Method)
    {
        /// <summary>
        /// For example, "A.B", "C" and "M" give "global::A.B.C.M"; the global:: prefix makes the
        /// name resolve from the root namespace, so a same-named nested namespace can't capture it.
        /// </summary>
        public string QualifiedMethod => $"global::{Namespace}.{ClassName}.{Method}";
    }
}
