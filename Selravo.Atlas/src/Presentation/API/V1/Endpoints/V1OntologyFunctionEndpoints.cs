/*
 * Exposes function definitions over HTTP as two parallel route groups, one keyed by domain and one
 * by library, and both sit behind the same Atlas API auth requirement. Each handler first
 * normalises the branch route value and then sends one MediatR query or command. Write handlers
 * also resolve the author and wrap the single function in a one-element batch. After a successful
 * add or update, ToFunctionSaveResultAsync runs the compile preview and wraps its result. Deletes
 * pass through ToDeleteResult, which turns a blocked delete into a 409 listing dependents; all
 * other failures go to the shared error-to-status mapping.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Selravo.Atlas.Application.V2;
using Selravo.Atlas.Application.V2.Domains.Functions;
using Selravo.Atlas.Application.V2.Libraries.Functions;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Presentation.API.DTOs;
using Selravo.Atlas.Presentation.API.Extensions;

namespace Selravo.Atlas.Presentation.API.V1.Endpoints;

/// <summary>
/// V1 CRUD endpoints for function ontology resources (domain and library functions)
/// under the canonical <c>/api/v1/...</c> surface.
///
/// Function resources live at two scopes — a Domain's <c>domain/function/</c> or a Library's
/// <c>library/function/</c> — and carry the same <see cref="FunctionDefinition"/> DTO as V2. Writes
/// route through the same atomic MediatR commands V2 uses, and deletes surface a function
/// delete-blocked error as a 409 with its dependents.
///
/// Write bodies are <see cref="FunctionSaveResponse"/> — the saved definition <em>plus</em> the
/// server-compiler verdict (<see cref="FunctionCompileDiagnostic"/>) produced by a post-commit
/// dry-run through <see cref="IFunctionCompilePreview"/>.
/// </summary>
public static class V1OntologyFunctionEndpoints
{
    /// <summary>
    /// Registers both route groups; the supplied configuration is used only to attach the auth
    /// requirement to each group, and both groups share the "v1" group name so they appear in the
    /// same API document.
    /// </summary>
    public static void MapV1FunctionEndpoints(this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        // ── Domain functions ──────────────────────────────────────────────────
        var domain = app.MapGroup("/api/v1/branches/{branch}/domains/{domain}/functions")
            .WithGroupName("v1")
            .RequireAtlasApiAuth(configuration);

        // Unlike POST, the PUT route declares no 409, so clients should not expect a name conflict
        // on edit; the {name} segment on the single-item routes is the function's local name.
        domain.MapGet("", GetDomainFunctions).WithName("V1GetDomainFunctions").Produces<IEnumerable<FunctionDefinition>>().ProducesProblem(404).WithSummary("List all function definitions for a domain on a branch").WithTags("Domain / Functions");
        domain.MapGet("/{name}", GetDomainFunction).WithName("V1GetDomainFunction").Produces<FunctionDefinition>().ProducesProblem(404).WithSummary("Get a single function definition by local name (edit hydration — body + anchor)").WithTags("Domain / Functions");
        domain.MapPost("", AddDomainFunction).WithName("V1AddDomainFunction").Produces<FunctionSaveResponse>(201).ProducesProblem(400).ProducesProblem(404).ProducesProblem(409).ProducesProblem(422).WithSummary("Author a new function (golden-faithful fno:Function subgraph, atomic commit)").WithTags("Domain / Functions");
        domain.MapPut("/{name}", UpdateDomainFunction).WithName("V1UpdateDomainFunction").Produces<FunctionSaveResponse>().ProducesProblem(400).ProducesProblem(404).ProducesProblem(422).WithSummary("Edit a function (relabel + signature/output/implementation/anchor, atomic re-emit)").WithTags("Domain / Functions");
        domain.MapDelete("/{name}", RemoveDomainFunction).WithName("V1RemoveDomainFunction").Produces(204).ProducesProblem(404).ProducesProblem(409).WithSummary("Delete a function (409 with dependents when an instance-map Calculated strategy references it)").WithTags("Domain / Functions");

        // ── Library functions ─────────────────────────────────────────────────
        var library = app.MapGroup("/api/v1/branches/{branch}/libraries/{library}/functions")
            .WithGroupName("v1")
            .RequireAtlasApiAuth(configuration);

        // Mirrors the domain routes one-for-one, changing only the scope segment and the Library
        // handlers and tags.
        library.MapGet("", GetLibraryFunctions).WithName("V1GetLibraryFunctions").Produces<IEnumerable<FunctionDefinition>>().ProducesProblem(404).WithSummary("List all function definitions for a library on a branch").WithTags("Library / Functions");
        library.MapGet("/{name}", GetLibraryFunction).WithName("V1GetLibraryFunction").Produces<FunctionDefinition>().ProducesProblem(404).WithSummary("Get a single function definition by local name (edit hydration — body + anchor)").WithTags("Library / Functions");
        library.MapPost("", AddLibraryFunction).WithName("V1AddLibraryFunction").Produces<FunctionSaveResponse>(201).ProducesProblem(400).ProducesProblem(404).ProducesProblem(409).ProducesProblem(422).WithSummary("Author a new shared function (golden-faithful fno:Function subgraph, atomic commit)").WithTags("Library / Functions");
        library.MapPut("/{name}", UpdateLibraryFunction).WithName("V1UpdateLibraryFunction").Produces<FunctionSaveResponse>().ProducesProblem(400).ProducesProblem(404).ProducesProblem(422).WithSummary("Edit a shared function (relabel + signature/output/implementation/anchor, atomic re-emit)").WithTags("Library / Functions");
        library.MapDelete("/{name}", RemoveLibraryFunction).WithName("V1RemoveLibraryFunction").Produces(204).ProducesProblem(404).ProducesProblem(409).WithSummary("Delete a shared function (409 with dependents when an instance-map Calculated strategy references it)").WithTags("Library / Functions");
    }

    // ── Domain function handlers ──────────────────────────────────────────────

    private static async Task<IResult> GetDomainFunctions(string domain, string branch, HttpContext context, MediatR.ISender sender, CancellationToken ct)
    {
        // Replaces the model-bound branch with the value RouteSegmentDecoder derives from the
        // HttpContext for the "branch" key. Every handler does this before any use, so queries and
        // commands always receive the decoded form.
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var result = await sender.Send(new GetDomainFunctionsQuery(domain, branch), ct);
        // On success the query value is returned as 200 JSON; failures go through the central
        // error-class to status mapping, which produces the declared 404.
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> GetDomainFunction(string domain, string branch, string name, HttpContext context, MediatR.ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var result = await sender.Send(new GetDomainFunctionQuery(domain, branch, name), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> AddDomainFunction(string domain, string branch, [FromBody] AddFunctionRequest function, HttpContext context, MediatR.ISender sender, IFunctionCompilePreview compilePreview, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // The author is taken from the request context rather than the body and travels with the
        // command, so each write records who made it.
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // The batch command receives exactly one function, so a successful result holds one saved
        // definition, which ToFunctionSaveResultAsync reads at index 0.
        var result = await sender.Send(new AddDomainFunctionsCommand(domain, branch, author, new[] { function }), ct);
        // The lambda captures domain, the decoded branch and ct. It is invoked only after the
        // command succeeds, so a failed save never triggers a compile preview.
        return await ToFunctionSaveResultAsync(result, 201, f => compilePreview.CompileForDomainAsync(domain, branch, f, ct));
    }

    private static async Task<IResult> UpdateDomainFunction(string domain, string branch, string name, [FromBody] UpdateFunctionRequest update, HttpContext context, MediatR.ISender sender, IFunctionCompilePreview compilePreview, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // The route name picks the function to edit, and the body carries the new content; both
        // are paired in a single FunctionUpdateItem.
        var result = await sender.Send(new UpdateDomainFunctionsCommand(domain, branch, author, new[] { new FunctionUpdateItem(name, update) }), ct);
        // Same mapping as add, but success returns 200 instead of 201.
        return await ToFunctionSaveResultAsync(result, 200, f => compilePreview.CompileForDomainAsync(domain, branch, f, ct));
    }

    private static async Task<IResult> RemoveDomainFunction(string domain, string branch, string name, HttpContext context, MediatR.ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // A one-name batch; the name is also passed on so that a blocked-delete message can quote
        // it.
        var result = await sender.Send(new RemoveDomainFunctionsCommand(domain, branch, author, new[] { name }), ct);
        return ToDeleteResult(result, name);
    }

    // ── Library function handlers ─────────────────────────────────────────────

    private static async Task<IResult> GetLibraryFunctions(string library, string branch, HttpContext context, MediatR.ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var result = await sender.Send(new GetLibraryFunctionsQuery(library, branch), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> GetLibraryFunction(string library, string branch, string name, HttpContext context, MediatR.ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var result = await sender.Send(new GetLibraryFunctionQuery(library, branch, name), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> AddLibraryFunction(string library, string branch, [FromBody] AddFunctionRequest function, HttpContext context, MediatR.ISender sender, IFunctionCompilePreview compilePreview, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // Same flow as the domain add, scoped by library instead of domain.
        var result = await sender.Send(new AddLibraryFunctionsCommand(library, branch, author, new[] { function }), ct);
        // Uses the library variant of the preview so the saved function is compiled against its
        // library scope.
        return await ToFunctionSaveResultAsync(result, 201, f => compilePreview.CompileForLibraryAsync(library, branch, f, ct));
    }

    private static async Task<IResult> UpdateLibraryFunction(string library, string branch, string name, [FromBody] UpdateFunctionRequest update, HttpContext context, MediatR.ISender sender, IFunctionCompilePreview compilePreview, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        var result = await sender.Send(new UpdateLibraryFunctionsCommand(library, branch, author, new[] { new FunctionUpdateItem(name, update) }), ct);
        // Success is 200 here, matching the domain update.
        return await ToFunctionSaveResultAsync(result, 200, f => compilePreview.CompileForLibraryAsync(library, branch, f, ct));
    }

    private static async Task<IResult> RemoveLibraryFunction(string library, string branch, string name, HttpContext context, MediatR.ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // A one-name batch, mapped by the same delete translation as domains.
        var result = await sender.Send(new RemoveLibraryFunctionsCommand(library, branch, author, new[] { name }), ct);
        return ToDeleteResult(result, name);
    }

    // ── shared mapping ────────────────────────────────────────────────────────

    /// <summary>
    /// Map a single-function write result to the <see cref="FunctionSaveResponse"/> envelope: on
    /// success, wrap the saved definition with the compiler verdict produced by the supplied
    /// post-commit preview callback; on a function validation rejection, re-raise it so it surfaces
    /// as the RFC 7807 ProblemDetails 422; otherwise delegate to the central error-class → status mapping.
    /// </summary>
    private static async Task<IResult> ToFunctionSaveResultAsync(Core.Domain.Abstractions.Result<IReadOnlyList<FunctionDefinition>> result, int successStatusCode, Func<FunctionDefinition, Task<IReadOnlyList<FunctionCompileDiagnostic>>> compile)
    {
        if (result.IsSuccess)
        {
            // Index 0 holds because every caller sends exactly one item; a batch with more items
            // would have the rest silently dropped from the response.
            var function = result.Value[0];
            // The preview runs after the command has committed, so compiler errors never roll back
            // the save. A function that fails to compile is still returned with the success
            // status, and its problems appear only in the diagnostics.
            var diagnostics = await compile(function);
            return Results.Json(new FunctionSaveResponse(function, diagnostics), statusCode: successStatusCode);
        }

        // Batch commands wrap per-item failures in BatchItemError, so only a wrapped
        // FunctionValidationError takes this path. An unwrapped validation error, or a wrapper
        // around any other error, falls through to the central mapping.
        if (result.Error is BatchItemError { Inner: FunctionValidationError fve })
        {
            // Re-raise so the global ValidationException handler emits the RFC 7807 ProblemDetails
            // 422 (with the structured analyzer payload) the V1 contract advertises.
            throw new Selravo.Atlas.Infrastructure.Persistence.Validation.ValidationException(fve.Result);
        }

        // The error passed here is the full result error, including any BatchItemError wrapper,
        // unlike the delete path, which unwraps first.
        return result.Error.ToHttpResult();
    }

    /// <summary>
    /// Map a single-function delete result to 204, or to the canonical delete-blocked ProblemDetails
    /// 409 when the failure is a function delete-blocked error.
    /// </summary>
    private static IResult ToDeleteResult(Core.Domain.Abstractions.Result<IReadOnlyList<string>> result, string name)
    {
        // A successful delete returns 204 with no body, because nothing is left to describe.
        if (result.IsSuccess)
        {
            return Results.NoContent();
        }

        // Unwraps a BatchItemError to its inner error, else keeps the top-level error, so a
        // blocked delete is recognised whether or not the command wrapped it.
        var error = result.Error is BatchItemError { Inner: var inner } ? inner : result.Error;
        if (error is not FunctionDeleteBlockedError blocked)
        {
            // Any other failure, such as a missing function, is mapped from the unwrapped error
            // rather than from the batch wrapper.
            return error.ToHttpResult();
        }

        // Copies each dependent's id, name, kind and reference type into the response DTO, so the
        // 409 body lists exactly what still refers to the function.
        var dependents = blocked.Dependents
            .Select(d => new DeleteBlockedDependent(d.Id, d.Name, d.Kind, d.ReferenceType))
            .ToList();
        // The count picks the noun: one dependent gives "referenced by 1 dependent.", while three
        // give "referenced by 3 dependents."; the target is always labelled "function".
        return V1Problems.DeleteBlocked(
            new DeleteBlockedTarget(name, "function"),
            dependents,
            $"Cannot delete '{name}' — it is referenced by {dependents.Count} {(dependents.Count == 1 ? "dependent" : "dependents")}.");
    }
}
