/*
 * Resolves stream subscription arguments, each scoped by branch and domain. Instance keys take an
 * instance URI and type keys take a type URI. Each has a whole-subject form and a form narrowed to
 * one property URI, which gives four separate result types.
 */
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;

namespace Selravo.Atlas.Presentation.Hubs;

/// <summary>
/// Stream-topic arg resolution, split by instance and type key shapes.
/// </summary>
public interface IValueSubscriptionResolver
{
    InstancePropertyResolution ResolveInstanceProperty(string branch,
        string domain,
        string instanceUri,
        string propertyUri);

    InstanceResolution ResolveInstance(string branch, string domain, string instanceUri);

    TypePropertyResolution ResolveTypeProperty(string branch, string domain, string typeUri, string propertyUri);

    TypeResolution ResolveType(string branch, string domain, string typeUri);
}
