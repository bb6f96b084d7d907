/*
 * Adapts Explorer's MediatR queries and commands to the shared plugin catalog contract, where each
 * method sends one request through the mediator and maps its result. Listing throws when the query
 * fails, while schema and defaults lookups turn any failure into null. Testing turns a failure
 * into an HTTP result through the error's own conversion. The example lookup sends no request and
 * always yields null.
 */
namespace Selravo.Explorer.Endpoints;

using Selravo.Core.API.Errors;
using Selravo.Core.Host.Plugins;
using Selravo.Explorer.Application.Sources;
using MediatR;

/// <summary>
/// Explorer's <see cref="IAppPluginCatalog"/> — maps the source plugins
/// onto the shared catalog shape.
/// </summary>
public sealed class ExplorerAppPluginCatalog : IAppPluginCatalog
{
    private readonly IMediator _mediator;

    public ExplorerAppPluginCatalog(IMediator mediator)
    {
        _mediator = mediator;
    }

    public async Task<IReadOnlyList<AppPluginInfo>> ListAsync(CancellationToken ct)
    {
        var result = await _mediator.Send(new GetPluginsQuery(), ct).ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            // A failed query surfaces as an exception instead of an empty list, so callers cannot
            // mistake a failure for having no plugins.
            throw new InvalidOperationException($"Listing the source plugins failed: {result.Error}");
        }
        // Each plugin record is copied field by field into the shared shape; the last three
        // arguments are fixed as false, null and null for every plugin.
        return result.Value!.Select(p => new AppPluginInfo(
                p.TypeName,
                p.DisplayName,
                p.Description,
                p.Category,
                p.DocsUrl,
                p.AssemblyName,
                p.AssemblyVersion,
                p.HasSchema,
                p.SupportsTest,
                p.InstanceCount,
                false,
                null,
                null))
            .ToArray();
    }

    public async Task<string?> GetSchemaAsync(string typeName, CancellationToken ct)
    {
        var result = await _mediator.Send(new GetSourceTypeSchemaQuery(typeName), ct).ConfigureAwait(false);
        // Any failure collapses to null here, whatever its cause, so callers cannot tell an
        // unknown type from another error.
        return result.IsSuccess ? result.Value : null;
    }

    public async Task<string?> GetDefaultsAsync(string typeName, CancellationToken ct)
    {
        var result = await _mediator.Send(new GetSourceTypeDefaultsQuery(typeName), ct).ConfigureAwait(false);
        return result.IsSuccess ? result.Value : null;
    }

    public Task<string?> GetExampleAsync(string typeName, string exampleId, CancellationToken ct)
        => Task.FromResult<string?>(null);

    public async Task<Microsoft.AspNetCore.Http.IResult> TestAsync(
        string typeName, AppPluginTestRequest body, CancellationToken ct)
    {
        // An empty or missing InstanceId becomes null, so the command sees a single form for
        // having no instance; a null body also yields null settings.
        var result = await _mediator.Send(
            new TestSourceCommand(typeName, body?.Settings, string.IsNullOrEmpty(body?.InstanceId) ? null : body!.InstanceId),
            ct).ConfigureAwait(false);
        return result.IsSuccess
            ? Microsoft.AspNetCore.Http.Results.Ok(result.Value!)
            : result.Error!.ToHttpResult();
    }
}
