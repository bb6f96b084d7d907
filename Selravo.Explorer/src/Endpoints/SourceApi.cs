/*
 * Request shapes for updating a source: an HTTP body record and a MediatR request returning
 * Result.
 */
using System.Text.Json;
using MediatR;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Explorer.Endpoints;

internal record UpdateSourceBody(string Name, JsonElement Details, string? Type = null);

internal record UpdateSourceRequest(string SourceId, string Name, JsonElement Details)
    : IRequest<Result>;
