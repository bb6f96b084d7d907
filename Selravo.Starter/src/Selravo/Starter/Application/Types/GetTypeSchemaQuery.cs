/*
 * Answers a request for a config type's property schema as unindented JSON. The handler resolves
 * the type name through ServiceModuleRegistry and returns UnknownType with the name as given when
 * it is not registered. Otherwise it generates a PropertySchema from the resolved config type and
 * serializes it, returning a completed task.
 */
using Selravo.Core.Domain.Abstractions;
using Selravo.Core.UI.Schema;
using Selravo.Starter.Domain.Errors;
using Selravo.Starter.Services;
using MediatR;

namespace Selravo.Starter.Application.Types;

public sealed record GetTypeSchemaQuery(string Type) : IRequest<Result<string>>;

internal sealed class GetTypeSchemaQueryHandler(ServiceModuleRegistry registry) : IRequestHandler<GetTypeSchemaQuery, Result<string>>
{
    public Task<Result<string>> Handle(GetTypeSchemaQuery request, CancellationToken cancellationToken)
    {
        if (!registry.TryResolve(request.Type, out ServiceModuleRegistry.ResolveResult? entry))
        {
            return Task.FromResult(Result.Failure<string>(ConfigErrors.UnknownType(request.Type)));
        }

        PropertySchema schema = SchemaGenerator.Generate(entry.ConfigType);
        return Task.FromResult(Result.Success(SchemaJsonSerializer.Serialize(schema, indented: false)));
    }
}
