/*
 * Lists every entry of ServiceModuleRegistry.All as a TypeInfo for the type picker, in the
 * registry's enumeration order. The type name and display name come from the registry entry, and
 * the icon and description come from the ServiceMeta attribute on its config type. The JSON
 * property names on TypeInfo fix the camel-case keys the picker receives.
 */
using System.Text.Json.Serialization;
using MediatR;
using Selravo.Core.Domain.Abstractions;
using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Contracts;
using Selravo.Starter.Services;

namespace Selravo.Starter.Application.Types;

/// <summary>Gets the registered configuration types with their metadata for the Config UI type picker.</summary>
public sealed record GetTypesQuery() : IRequest<Result<List<TypeInfo>>>;

/// <summary>The config-UI type picker entry, with icon and description from `[ServiceMeta]`.</summary>
[WireContract]
public sealed record TypeInfo(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("icon")] string Icon,
    [property: JsonPropertyName("description")] string Description);

internal sealed class GetTypesQueryHandler(ServiceModuleRegistry registry) : IRequestHandler<GetTypesQuery, Result<List<TypeInfo>>>
{
    public Task<Result<List<TypeInfo>>> Handle(GetTypesQuery request, CancellationToken cancellationToken)
    {
        List<TypeInfo> types = [];

        foreach (ServiceModuleRegistry.ResolveResult entry in registry.All)
        {
            // Only an attribute declared on the config type itself counts, since inherit is false.
            // A type without one throws instead of returning a failure Result, so a single
            // unannotated type fails the whole listing.
            ServiceMetaAttribute meta = entry.ConfigType
                .GetCustomAttributes(typeof(ServiceMetaAttribute), false)
                .Cast<ServiceMetaAttribute>()
                .FirstOrDefault()
                ?? throw new InvalidOperationException($"{entry.ConfigType.Name} is missing [ServiceMeta]; add it next to the class declaration.");

            types.Add(new TypeInfo(entry.TypeName, entry.DisplayName, meta.Icon, meta.Description));
        }

        return Task.FromResult(Result.Success(types));
    }
}
