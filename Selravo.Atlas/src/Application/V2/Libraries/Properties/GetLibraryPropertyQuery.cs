/*
 * Asks for one property definition, looked up by its short name within a library branch.
 */
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Queries;

namespace Selravo.Atlas.Application.V2.Libraries.Properties;

public record GetLibraryPropertyQuery(string Library, string Branch, string Name)
    : IQuery<PropertyDefinition>;
