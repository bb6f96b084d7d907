/*
 * Registers the typed machine-plane endpoint sets on one route builder by calling each feature's
 * static mapper in turn, passing every one the same builder and configuration. The call order only
 * fixes the order in which the endpoints are added. The same builder is returned, so startup code
 * can chain further mappings after this call.
 */
using Selravo.Atlas.Presentation.API.Endpoints;
using Selravo.Atlas.Presentation.API.V1.Endpoints;

namespace Selravo.Atlas.Presentation.API;

public static class V1MachinePlaneEndpoints
{
    /// <summary>
    /// Maps the typed versioned machine-plane endpoints at /v1/*.
    /// </summary>
    public static IEndpointRouteBuilder MapV1MachinePlaneEndpoints(
        this IEndpointRouteBuilder app,
        IConfiguration configuration)
    {
        // Each mapper takes the builder and configuration as plain arguments rather than as an
        // extension receiver, and none of their return values are used here.
        V1DomainsEndpoints.MapV1DomainsEndpoints(app, configuration);
        V1DomainImportsEndpoints.MapV1DomainImportsEndpoints(app, configuration);
        V1LibraryEndpoints.MapV1LibraryEndpoints(app, configuration);
        V1LibraryImportsEndpoints.MapV1LibraryImportsEndpoints(app, configuration);
        V1BranchEndpoints.MapV1BranchEndpoints(app, configuration);
        V1CommitEndpoints.MapV1CommitEndpoints(app, configuration);
        V1ConnectorEndpoints.MapV1ConnectorEndpoints(app, configuration);
        V1DomainInstanceMapEndpoints.MapV1DomainInstanceMapEndpoints(app, configuration);
        V1QueryEndpoints.MapV1QueryEndpoints(app, configuration);
        V1ViewEndpoints.MapV1ViewEndpoints(app, configuration);
        V1DomainWorldEndpoints.MapV1DomainWorldEndpoints(app, configuration);
        V1ValidationEndpoints.MapV1ValidationEndpoints(app, configuration);
        V1DraftSessionEndpoints.MapV1DraftSessionEndpoints(app, configuration);
        V1WorldsCatalogEndpoints.MapV1WorldsCatalogEndpoints(app, configuration);

        // Instances and the ontology meta-model typed CRUD (entity-type, relationship-type,
        // property, data-type, enum-type, function).
        V1InstanceEndpoints.MapV1InstanceEndpoints(app, configuration);
        // The ontology mappers are named after the meta-model element alone
        // (MapV1EntityTypeEndpoints, not MapV1OntologyEntityTypeEndpoints), so the class name and
        // the method name differ in this block.
        V1OntologyEntityTypeEndpoints.MapV1EntityTypeEndpoints(app, configuration);
        V1OntologyRelationshipTypeEndpoints.MapV1RelationshipTypeEndpoints(app, configuration);
        V1OntologyPropertyEndpoints.MapV1PropertyEndpoints(app, configuration);
        V1OntologyDataTypeEndpoints.MapV1DataTypeEndpoints(app, configuration);
        V1OntologyEnumTypeEndpoints.MapV1EnumTypeEndpoints(app, configuration);
        V1OntologyFunctionEndpoints.MapV1FunctionEndpoints(app, configuration);

        // Returning the builder that was passed in lets further Map calls chain onto this one.
        return app;
    }
}
