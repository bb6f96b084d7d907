/*
 * Registers the Atlas shell HTTP endpoints that list, read, create, update and delete functions
 * belonging to either a domain or a library on a given branch. Each handler decodes the branch
 * route segment, sends a MediatR query or command through ISender, and turns the returned Result
 * into an HTTP response. Reads get the "UiAccess" policy only when auth is enabled, while writes
 * are marked AllowAnonymous and call AppAuthGate.RequireAdmin themselves before resolving a write
 * author for the commit. Create and update share ToFunctionSaveResultAsync, which attaches compile
 * diagnostics from IFunctionCompilePreview, and deletes share ToDeleteResult, which turns a
 * blocked delete into a problem listing its dependents.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using MediatR;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Infrastructure.Persistence.Validation;
using Selravo.Atlas.Application.V2;
using Selravo.Atlas.Application.V2.Domains.Functions;
using Selravo.Atlas.Application.V2.Libraries.Functions;
using Selravo.Atlas.Presentation.API.DTOs;
using Selravo.Atlas.Presentation.API.Extensions;
using Selravo.Atlas.Presentation.API.V1;

namespace Selravo.Atlas.Presentation.App;

/// <summary>
/// Atlas shell endpoints for Functions (CI/CD-06).
/// </summary>
public static class FunctionAppEndpoints
{
    /// <summary>
    /// The authEnabled flag decides whether the read endpoints get a policy and is handed to the
    /// admin gate inside every write handler; the builder is returned so registration calls can be
    /// chained.
    /// </summary>
    public static IEndpointRouteBuilder MapFunctionAppEndpoints(this IEndpointRouteBuilder app, bool authEnabled)
    {
        var functions = app.MapGroup("/app/branches/{branch}/domains/{domain}/functions");
        var listFunctions = functions.MapGet("", async (string domain, string branch, HttpContext context, ISender sender, CancellationToken ct) =>
        {
            // The branch value bound by routing is replaced with the one RouteSegmentDecoder reads
            // from the HttpContext, while domain and name are used exactly as bound.
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var result = await sender.Send(new GetDomainFunctionsQuery(domain, branch), ct);
            // Success returns 200 with the query value; any failure is mapped by the error's own
            // ToHttpResult.
            return result.IsSuccess ? TypedResults.Ok(result.Value) : result.Error.ToHttpResult();
        }).ExcludeFromDescription();
        var getFunction = functions.MapGet("/{name}", async (string domain, string branch, string name,
            HttpContext context,
            ISender sender, CancellationToken ct) =>
        {
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var result = await sender.Send(new GetDomainFunctionQuery(domain, branch, name), ct);
            return result.IsSuccess ? TypedResults.Ok(result.Value) : result.Error.ToHttpResult();
        }).ExcludeFromDescription();
        // Only the two read endpoints are held in variables for this step, because the write
        // endpoints below opt out of endpoint policies and check access in their handlers instead.
        if (authEnabled)
        {
            listFunctions.RequireAuthorization("UiAccess");
            getFunction.RequireAuthorization("UiAccess");
        }

        // AllowAnonymous at the end of this chain leaves access control to the RequireAdmin call
        // inside the handler, which receives authEnabled so its check can depend on that flag.
        functions.MapPost("", async (string domain, string branch, [FromBody] AddFunctionRequest function,
            HttpContext context, ISender sender,
            IFunctionCompilePreview compilePreview, CancellationToken ct) =>
        {
            // The gate runs before decoding or dispatch, so when it returns a non-null result that
            // response is sent and no command is issued.
            var gate = AppAuthGate.RequireAdmin(context, authEnabled);
            if (gate is not null) return gate;
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            // The author resolved from the request is passed into the command so the write is
            // recorded against it.
            var commit = WriteAuthorResolver.ResolveWriteAuthor(context);
            // The single posted function is wrapped in a one-element batch, which is why the save
            // helper reads only the first returned definition.
            var result = await sender.Send(
                new AddDomainFunctionsCommand(domain, branch, commit,
                    [function]), ct);
            // Create answers 201; the compile callback closes over domain and branch so
            // diagnostics are produced against the same location that was written.
            return await ToFunctionSaveResultAsync(result, 201,
                f => compilePreview.CompileForDomainAsync(domain, branch, f, ct));
        }).ExcludeFromDescription().AllowAnonymous();

        functions.MapPut("/{name}", async (string domain, string branch, string name,
            [FromBody] UpdateFunctionRequest update, HttpContext context, ISender sender,
            IFunctionCompilePreview compilePreview, CancellationToken ct) =>
        {
            var gate = AppAuthGate.RequireAdmin(context, authEnabled);
            if (gate is not null) return gate;
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var commit = WriteAuthorResolver.ResolveWriteAuthor(context);
            // The route name and the request body are paired in a FunctionUpdateItem, so the name
            // in the URL selects which function the body updates.
            var result = await sender.Send(
                new UpdateDomainFunctionsCommand(domain, branch, commit,
                    [new FunctionUpdateItem(name, update)]), ct);
            // Update answers 200 with the same save body shape as create.
            return await ToFunctionSaveResultAsync(result, 200,
                f => compilePreview.CompileForDomainAsync(domain, branch, f, ct));
        }).ExcludeFromDescription().AllowAnonymous();

        functions.MapDelete("/{name}", async (string domain, string branch, string name,
            HttpContext context, ISender sender, CancellationToken ct) =>
        {
            var gate = AppAuthGate.RequireAdmin(context, authEnabled);
            if (gate is not null) return gate;
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var commit = WriteAuthorResolver.ResolveWriteAuthor(context);
            var result = await sender.Send(new RemoveDomainFunctionsCommand(domain, branch, commit, [name]), ct);
            // The route name is passed along so a blocked delete can name its target in the
            // problem body.
            return ToDeleteResult(result, name);
        }).ExcludeFromDescription().AllowAnonymous();

        // The library group repeats the domain routes one for one, differing only in the query and
        // command types and in using the library compile preview.
        var library = app.MapGroup("/app/branches/{branch}/libraries/{library}/functions");
        var listLibraryFunctions = library.MapGet("", async (string library, string branch, HttpContext context, ISender sender, CancellationToken ct) =>
        {
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var result = await sender.Send(new GetLibraryFunctionsQuery(library, branch), ct);
            return result.IsSuccess ? TypedResults.Ok(result.Value) : result.Error.ToHttpResult();
        }).ExcludeFromDescription();
        var getLibraryFunction = library.MapGet("/{name}", async (string library, string branch, string name,
            HttpContext context,
            ISender sender, CancellationToken ct) =>
        {
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var result = await sender.Send(new GetLibraryFunctionQuery(library, branch, name), ct);
            return result.IsSuccess ? TypedResults.Ok(result.Value) : result.Error.ToHttpResult();
        }).ExcludeFromDescription();
        if (authEnabled)
        {
            listLibraryFunctions.RequireAuthorization("UiAccess");
            getLibraryFunction.RequireAuthorization("UiAccess");
        }

        library.MapPost("", async (string library, string branch, [FromBody] AddFunctionRequest function,
            HttpContext context, ISender sender,
            IFunctionCompilePreview compilePreview, CancellationToken ct) =>
        {
            var gate = AppAuthGate.RequireAdmin(context, authEnabled);
            if (gate is not null) return gate;
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var commit = WriteAuthorResolver.ResolveWriteAuthor(context);
            var result = await sender.Send(
                new AddLibraryFunctionsCommand(library, branch, commit,
                    [function]), ct);
            // Library saves are compiled with CompileForLibraryAsync rather than the domain
            // variant, keyed by library and branch.
            return await ToFunctionSaveResultAsync(result, 201,
                f => compilePreview.CompileForLibraryAsync(library, branch, f, ct));
        }).ExcludeFromDescription().AllowAnonymous();

        library.MapPut("/{name}", async (string library, string branch, string name,
            [FromBody] UpdateFunctionRequest update, HttpContext context, ISender sender,
            IFunctionCompilePreview compilePreview, CancellationToken ct) =>
        {
            var gate = AppAuthGate.RequireAdmin(context, authEnabled);
            if (gate is not null) return gate;
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var commit = WriteAuthorResolver.ResolveWriteAuthor(context);
            var result = await sender.Send(
                new UpdateLibraryFunctionsCommand(library, branch, commit,
                    [new FunctionUpdateItem(name, update)]), ct);
            return await ToFunctionSaveResultAsync(result, 200,
                f => compilePreview.CompileForLibraryAsync(library, branch, f, ct));
        }).ExcludeFromDescription().AllowAnonymous();

        library.MapDelete("/{name}", async (string library, string branch, string name,
            HttpContext context, ISender sender, CancellationToken ct) =>
        {
            var gate = AppAuthGate.RequireAdmin(context, authEnabled);
            if (gate is not null) return gate;
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var commit = WriteAuthorResolver.ResolveWriteAuthor(context);
            var result = await sender.Send(new RemoveLibraryFunctionsCommand(library, branch, commit, [name]), ct);
            return ToDeleteResult(result, name);
        }).ExcludeFromDescription().AllowAnonymous();

        return app;
    }

    /// <summary>
    /// Maps a successful create/update <see cref="Result{T}"/> into the standard save response,
    /// carrying the save-time compile diagnostics (FUNC-11 — never blocks). Validation failures
    /// stay the standard HTTP problem (FUNC-09, CT-07).
    /// </summary>
    private static async Task<Microsoft.AspNetCore.Http.IResult> ToFunctionSaveResultAsync(
        Selravo.Core.Domain.Abstractions.Result<IReadOnlyList<FunctionDefinition>> result, int successStatusCode,
        Func<FunctionDefinition, Task<IReadOnlyList<FunctionCompileDiagnostic>>> compile)
    {
        if (result.IsSuccess)
        {
            // Callers send exactly one function per batch, so only the first returned definition
            // is reported back.
            var function = result.Value[0];
            // Compilation runs only after the save has succeeded, and its diagnostics are returned
            // alongside the saved function rather than turning the save into a failure.
            var diagnostics = await compile(function);
            // The status code comes from the caller: 201 for create, 200 for update.
            return TypedResults.Json(new FunctionSaveResponse(function, diagnostics), statusCode: successStatusCode);
        }

        // The validation error can arrive wrapped in a BatchItemError — unwrap it so the ValidationException
        // reaches ApiExceptionFilter and renders as the standard ValidationProblemDetails (FUNC-09).
        if (result.Error is BatchItemError { Inner: FunctionValidationError fv })
            throw new ValidationException(fv.Result);
        // Every other failure, including a validation error that is not wrapped in a
        // BatchItemError, goes through the standard ToHttpResult mapping.
        return result.Error.ToHttpResult();
    }

    private static Microsoft.AspNetCore.Http.IResult ToDeleteResult(
        Selravo.Core.Domain.Abstractions.Result<IReadOnlyList<string>> result, string name)
    {
        // A successful delete answers 204 with no body; the list of removed names in the result is
        // not returned.
        if (result.IsSuccess)
            return TypedResults.NoContent();

        // A blocked delete (CT-07) must reach the dependents-aware problem — unwrap the batch wrapper and emit
        // the rich DELETE-BLOCKED-01 body rather than a bare 409.
        var error = result.Error is BatchItemError { Inner: var inner } ? inner : result.Error;
        // Any error other than a blocked delete, whether it was unwrapped from the batch or not,
        // is mapped through ToHttpResult.
        if (error is not FunctionDeleteBlockedError blocked)
            return error.ToHttpResult();

        // Each dependent's id, name, kind and reference type are copied into the response DTO,
        // keeping their order.
        var dependents = blocked.Dependents.Select(d =>
            new DeleteBlockedDependent(d.Id, d.Name, d.Kind, d.ReferenceType)).ToList();
        // The target kind is always "function" for both domain and library deletes; with two
        // dependents the detail reads "Cannot delete 'x' — it is referenced by 2 dependents.", and
        // with one it uses "dependent".
        return V1Problems.DeleteBlocked(
            new DeleteBlockedTarget(name, "function"),
            dependents,
            $"Cannot delete '{name}' — it is referenced by {dependents.Count} {(dependents.Count == 1 ? "dependent" : "dependents")}.");
    }
}
