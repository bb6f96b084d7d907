/*
 * Registers minimal-API route groups for client management, users, licenses and a certificate
 * authority on an IEndpointRouteBuilder, and each Map method returns the builder it was given so
 * registrations can be chained. The client endpoints and the user read endpoints hand a command or
 * query to MediatR through ISender and turn the returned result into either a 200 response or the
 * HTTP result built by ToHttpResult. User creation instead goes straight to the ASP.NET Identity
 * UserManager. The CA group serves the root certificate without authentication and signs
 * certificate requests, and it reads the auth setting once, when routes are mapped.
 */
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using Microsoft.OpenApi;
using System.Text.Json.Nodes;
using Selravo.Pulse.Application.Users;
using Selravo.Pulse.Auth;
using Selravo.Pulse.Domain.Users;
using Selravo.Pulse.Extensions;
using Selravo.Pulse.Application.Clients;
using Selravo.Pulse.Presentation.Mapping.Users;
using Selravo.Pulse.Services.Certificates;
using Selravo.Pulse.Shared.Clients;
using Selravo.Pulse.Shared.Users;

namespace Selravo.Pulse;

public static partial class PulseEndpoints
{
    /// <summary>
    /// Registers the REST client-management endpoints. Administrator-only (<c>ApiAdministratorAccess</c>).
    /// </summary>
    public static IEndpointRouteBuilder MapClients(this IEndpointRouteBuilder builder)
    {
        // Every route below is relative to this prefix, and each endpoint sets its own
        // ApiAdministratorAccess requirement because the group carries none.
        var clients = builder.MapGroup("/api/clients");

        clients.MapPost("/", async (ClientDto clientDto, ISender sender, CancellationToken cancellationToken) =>
        {
            var result = await sender.Send(new AddClientCommand(clientDto), cancellationToken);
            // The success branch returns the query or command Value as the JSON body; every
            // failure is handed to ToHttpResult, which chooses the status code.
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        })
        .RequireAuthorization(policyNames: ["ApiAdministratorAccess"])
        .WithSummary("Create a client")
        .Accepts<ClientDto>("application/json")
        .Produces<ClientDto>()
        .WithTags("Clients")
        .WithOpenApi();

        clients.MapGet("/", async (ISender sender, CancellationToken cancellationToken) =>
        {
            var result = await sender.Send(new GetClientsQuery(), cancellationToken);
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        })
        .RequireAuthorization(policyNames: ["ApiAdministratorAccess"])
        .WithSummary("Get a list of all clients")
        .Produces<List<ClientDto>>()
        .WithTags("Clients")
        .WithOpenApi();

        // The id comes from the route as an unconstrained string, so any segment matches and
        // reaching the query does not mean a client with that id exists.
        clients.MapGet("/{id}", async (string id, ISender sender, CancellationToken cancellationToken) =>
        {
            var result = await sender.Send(new GetClientQuery(id), cancellationToken);
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        })
        .RequireAuthorization(policyNames: ["ApiAdministratorAccess"])
        .WithSummary("Get a client by Id")
        .Produces<ClientDto>()
        .WithTags("Clients")
        .WithOpenApi();

        // Updates use POST on the item route, and both the route id and the body go into the
        // command, which decides how they relate.
        clients.MapPost("/{id}", async (string id, ClientDto clientDto, ISender sender, CancellationToken cancellationToken) =>
        {
            var result = await sender.Send(new UpdateClientCommand(id, clientDto), cancellationToken);
            // A successful update returns 200 with no body, unlike create, which echoes the stored
            // client.
            return result.IsSuccess ? Results.Ok() : result.Error.ToHttpResult();
        })
        .RequireAuthorization(policyNames: ["ApiAdministratorAccess"])
        .WithSummary("Update a client")
        .Accepts<ClientDto>("application/json")
        .Produces(200).Produces(400).Produces(404)
        .WithTags("Clients")
        .WithOpenApi();

        clients.MapDelete("/{id}", async (string id, ISender sender, CancellationToken cancellationToken) =>
        {
            var result = await sender.Send(new DeleteClientCommand(id), cancellationToken);
            // A successful delete also returns 200 with an empty body.
            return result.IsSuccess ? Results.Ok() : result.Error.ToHttpResult();
        })
        .RequireAuthorization(policyNames: ["ApiAdministratorAccess"])
        .WithSummary("Delete a client")
        .Produces(200).Produces(404)
        .WithTags("Clients")
        .WithOpenApi();

        return builder;
    }

    private static ClientDto WithoutSecret(ClientDto client)
    {
        // ClientDto is a struct, so only the returned copy loses its secret.
        return client with { ClientSecret = null };
    }

    /// <summary>
    /// Registers the Users REST endpoints. Administrator-only (<c>ApiAdministratorAccess</c>).
    /// </summary>
    public static IEndpointRouteBuilder MapUsers(this IEndpointRouteBuilder builder)
    {
        var users = builder.MapGroup("/api/users");

        users.MapPost("/", async (UserDto userDto, UserManager<User> userManager, ISender sender, CancellationToken cancellationToken) =>
        {
            // The Identity user is built from the DTO, with the DTO's Id passed separately as the
            // user's identifier.
            User user = UserDtoMapper.FromDto(userDto.Id, userDto);
            // The password is given to CreateAsync rather than copied into the mapped user, so the
            // mapper never handles it.
            IdentityResult result = await userManager.CreateAsync(user, userDto.Password!);
            // When Identity rejects the user, the IdentityError list is returned as the 400 body,
            // so clients see the same error codes and descriptions that Identity produced.
            if (!result.Succeeded)
                return Results.BadRequest(result.Errors);

            // The response is mapped back from the user object after CreateAsync, so it reflects
            // what Identity stored rather than the incoming DTO.
            return Results.Ok(UserDtoMapper.ToDto(user));
        })
        .RequireAuthorization(policyNames: ["ApiAdministratorAccess"])
        .WithSummary("Create a user")
        .Accepts<UserDto>("application/json")
        .Produces<UserDto>()
        .WithTags("Users")
        .WithOpenApi(endpoint =>
        {
            // This replaces the request body description generated from Accepts<UserDto>; the
            // example is hand-written JSON and must be edited by hand whenever the DTO's JSON
            // names change.
            endpoint.RequestBody = new OpenApiRequestBody
            {
                Required = true,
                Content = new Dictionary<string, OpenApiMediaType>
                {
                    ["application/json"] = new OpenApiMediaType
                    {
                        Example = new JsonObject {
                            ["id"] = "User account (e.g. email address)",
                            ["fn"] = "Firstname",
                            ["ln"] = "Lastname",
                            ["pw"] = "Password"
                        }
                    }
                }
            };
            return endpoint;
        });

        users.MapGet("/", async (ISender sender, CancellationToken cancellationToken) =>
        {
            var result = await sender.Send(new GetUsersQuery(), cancellationToken);
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        })
        .RequireAuthorization(policyNames: ["ApiAdministratorAccess"])
        .WithSummary("Get a list of all users")
        .Produces<List<UserDto>>()
        .WithTags("Users")
        .WithOpenApi(endpoint =>
        {
            // Assigning the 200 entry overwrites the response that Produces<List<UserDto>>
            // generated, so only this description and example appear in the document.
            endpoint.Responses["200"] = new OpenApiResponse
            {
                Description = "List of Users",
                Content = new Dictionary<string, OpenApiMediaType>
                {
                    ["application/json"] = new OpenApiMediaType
                    {
                        Example = new JsonArray
                        {
                            new JsonObject {
                                ["un"] = "User account (e.g. email address)",
                                ["fn"] = "Firstname",
                                ["ln"] = "Lastname"
                            }
                        }
                    }
                }
            };
            return endpoint;
        });

        users.MapGet("/{id}", async (string id, ISender sender, CancellationToken cancellationToken) =>
        {
            var result = await sender.Send(new GetUserQuery(id), cancellationToken);
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        })
        .RequireAuthorization(policyNames: ["ApiAdministratorAccess"])
        .WithSummary("Get a user by Id")
        .Produces<UserDto>()
        .WithTags("Users")
        .WithOpenApi(endpoint =>
        {
            // This also replaces the generated 200 response, so the example shows a single object
            // rather than the array used in the list endpoint.
            endpoint.Responses["200"] = new OpenApiResponse
            {
                Description = "A single User",
                Content = new Dictionary<string, OpenApiMediaType>
                {
                    ["application/json"] = new OpenApiMediaType
                    {
                        Example = new JsonObject {
                            ["un"] = "User account (e.g. email address)",
                            ["fn"] = "Firstname",
                            ["ln"] = "Lastname"
                        }
                    }
                }
            };
            return endpoint;
        });

        return builder;
    }

    public static IEndpointRouteBuilder MapLicenses(this IEndpointRouteBuilder builder)
    {
        var licenses = builder.MapGroup("/api/licenses");

        return builder;
    }

    public static IEndpointRouteBuilder MapCA(
        this IEndpointRouteBuilder builder,
        IConfiguration configuration
    )
    {
        // Unlike the client and user groups, these routes carry no administrator policy; access is
        // set per route below.
        var group = builder.MapGroup("/api/ca");

        group
            .MapGet(
                "/",
                (IPulseRootCAService caService) =>
                {
                    // The certificate is returned as raw DER bytes under an X.509 CA content type,
                    // so browsers and tools treat the download as a certificate to trust.
                    byte[] der = caService.GetRootCAPublicCert();
                    return Results.File(
                        der,
                        contentType: "application/x-x509-ca-cert",
                        fileDownloadName: "pulse-ca.cer"
                    );
                }
            )
            .AllowAnonymous()
            .Produces<FileResult>()
            .WithSummary(
                "Download the Pulse Root CA public certificate (DER). Use this to establish trust with all Selravo components."
            )
            .WithTags("CA")
            .ExcludeFromDescription();

        // The flag is captured by the handler closure and by the branch below, so changing
        // Auth:Enabled after startup has no effect until routes are mapped again.
        bool authEnabled = configuration.IsAuthEnabled();

        var sign = group.MapPost(
            "/sign",
            async (
                HttpContext context,
                IPulseRootCAService caService,
                ILoggerFactory loggerFactory,
                CancellationToken cancellationToken
            ) =>
            {
                var logger = loggerFactory.CreateLogger("PulseEndpoints.CA");
                HttpRequest request = context.Request;

                // With auth off the route is still mapped and anonymous, but this check runs
                // first, so every request receives this explanatory 403 and nothing is signed.
                if (!authEnabled)
                {
                    return Results.Problem(
                        "Pulse signs certificates only for authenticated components. Set Auth:Enabled to true.",
                        statusCode: StatusCodes.Status403Forbidden,
                        title: "Certificate signing is disabled"
                    );
                }

                // A token that passes the ApiAccess policy is still refused here unless
                // IsComponentClient accepts it, which narrows signing to component tokens.
                if (!context.User.IsComponentClient())
                {
                    logger.LogWarning(
                        "Refused a certificate signing request from a token that is not a component's own client_credentials token"
                    );
                    return Results.Problem(
                        "Only a component's client_credentials token may request a certificate.",
                        statusCode: StatusCodes.Status403Forbidden,
                        title: "Not a component token"
                    );
                }

                // Note: Accept the CSR as DER and return a DER-encoded leaf cert. You can adjust
                // if you prefer base64/PEM transport in the future.
                // Hint: If you need to test manually with curl, use:
                // curl -sSfk -X POST --upload-file csr.der https://localhost:5009/api/ca/sign > leaf-cert.cer
                using var ms = new MemoryStream();
                // The body is read whole into memory because the CA service takes the CSR as a
                // single byte array.
                await request.Body.CopyToAsync(ms, cancellationToken);
                var csr = ms.ToArray();

                // An empty body is rejected here so the signing service is never called with zero
                // bytes.
                if (csr.Length == 0)
                    return Results.BadRequest("CSR body is empty");

                try
                {
                    // On success the signed leaf certificate is returned as DER, the same encoding
                    // the CSR arrived in.
                    byte[] der = caService.SignCertificateRequest(csr);
                    return Results.File(
                        der,
                        contentType: "application/x-x509-ca-cert",
                        fileDownloadName: "leaf-certificate.cer"
                    );
                }
                catch (Exception ex)
                {
                    // Every exception from signing becomes the same 400 "Invalid CSR" response,
                    // whatever its cause; the exception details go only to the log.
                    logger.LogError(ex, "CSR signing failed");
                    return Results.BadRequest("Invalid CSR");
                }
            }
        );

        // With auth on, requests need the ApiAccess policy before the handler runs; with auth off
        // the route stays anonymous so callers reach the handler and get its 403 explanation
        // rather than an authentication challenge.
        if (authEnabled)
            sign.RequireAuthorization("ApiAccess");
        else
            sign.AllowAnonymous();

        // Both CA routes are excluded from the OpenAPI description, so these Produces and summary
        // entries only serve as endpoint metadata.
        sign.Produces<FileResult>()
            .Produces(400)
            .Produces(403)
            .WithSummary(
                "Submit a PKCS#10 CSR and receive a CA-signed leaf certificate (DER). Used by Selravo components at startup."
            )
            .WithTags("CA")
            .ExcludeFromDescription();

        return builder;
    }
}
