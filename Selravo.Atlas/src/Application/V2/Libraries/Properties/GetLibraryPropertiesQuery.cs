/*
 * Asks for the property definitions of one library as seen on a given branch.
 */
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Queries;

namespace Selravo.Atlas.Application.V2.Libraries.Properties;

public record GetLibraryPropertiesQuery(string Library, string Branch)
    : IQuery<IEnumerable<PropertyDefinition>>;
