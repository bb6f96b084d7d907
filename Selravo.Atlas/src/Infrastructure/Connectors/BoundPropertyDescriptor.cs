using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Infrastructure.Connectors;

/// <summary>
/// One BoundStrategy resolved to a routable identity: the source path, the compound
/// property URI this node serves, the owning entity and component, the compound's binding,
/// and the compiled world it was found in.
/// </summary>
public sealed record BoundPropertyDescriptor(
    string BindingPath,
    string PropertyUri,
    int OwningEntityId,
    int ComponentId,
    CompoundPropertyBinding Binding,
    CachedWorld Cached,
    string DiagnosticLabel);
