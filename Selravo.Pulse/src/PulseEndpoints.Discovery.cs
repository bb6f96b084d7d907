using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Selravo.Pulse.Application.Certificates;
using Selravo.Pulse.Auth;
using Selravo.Pulse.Application.Auth;
using Selravo.Pulse.Application.Clients;
using Selravo.Pulse.Extensions;
using Selravo.Pulse.Shared.Clients;
using Microsoft.OpenApi;
using System.Text.Json.Nodes;
using System.Net.Sockets;
using Microsoft.IdentityModel.Tokens;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Memory;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Application.Users;
using Selravo.Pulse.App;
using Selravo.Pulse.Domain.Messages;
using Selravo.Pulse.Services;
using Selravo.Pulse.Services.Instances;
using Selravo.Pulse.Services.Messages;
using Selravo.Portal.Shared;
using Selravo.Portal.Shared.Messages;
using Selravo.Core.Configuration;
using Microsoft.Extensions.Configuration;

namespace Selravo.Pulse;

public static partial class PulseEndpoints
{
    public static void MapAuthEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet(".well-known/jwks", async Task<IResult> (ISender sender, CancellationToken cancellationToken) =>
        {
            var result = await sender.Send(new GetJwksQuery(), cancellationToken);
            // A failed key query is mapped through the shared error-to-HTTP conversion, so clients
            // see the same status codes as on other endpoints.
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        }).WithOpenApi(operation =>
        {
            operation.Summary = "Get Jwks";
            operation.Description = "Returns the jwks information";
            return operation;
        });

        app.MapGet(".well-known/openid-configuration", async Task<IResult> (HttpContext httpContext, CancellationToken cancellationToken, IConfiguration configuration, ILoggerFactory loggerFactory) =>
        {
            // The serving base comes from the incoming request's scheme and host, so behind a
            // proxy it reflects what reached this process; jwks_uri is always built from it.
            var serving = $"{httpContext.Request.Scheme}://{httpContext.Request.Host.Value}/auth";

            // The advertised issuer must match the token "iss" claim.
            var tokenIssuer = PulseIssuer.Resolve(configuration).Issuer;

            var presentationUrl = PulsePublicAddress.Resolve(configuration);
            // A refused public URL is logged and the request still proceeds with the serving URL
            // as the presentation base.
            WarnOnceIfRefused(presentationUrl, loggerFactory);

            // The configured public origin, when present, replaces the requesting URL
            // for the presented endpoints; jwks_uri stays on the serving URL.
            var presented = presentationUrl.Origin is { } presentationOrigin
                ? $"{presentationOrigin}/auth"
                : serving;
            // The issuer comes from configuration, not the request, so the advertised issuer is
            // the same whichever host the discovery document is fetched through.
            // Written by the handler library's own serializer, which the services' OpenID Connect handler reads.
            return Results.Text(OpenIdConnectConfiguration.Write(BuildOpenIdConfiguration(serving, tokenIssuer, presented)), "application/json");
        });
    }

#if PULSE_EARLIER_AUTH_ROUTES // An earlier generation: its discovery builder and the module endpoints from MapClientEndpoints on, replaced by PulseEndpoints.cs's builder and the MapClients/MapUsers/MapCA/MapCertificates/MapMessages/MapInstances routes; kept out of the build.
    /// <summary>
    /// Logs a warning naming the configured public URL when it was refused.
    /// </summary>
    public static void WarnOnceIfRefused(PulsePublicOrigin presentation, ILoggerFactory loggerFactory)
    {
        // Nothing is logged when the configured URL was accepted or absent.
        if (!presentation.Refused)
        {
            return;
        }

        // A new logger is created on every call and nothing here records that a warning was
        // already issued, so this logs once per discovery request, not once per process.
        loggerFactory.CreateLogger(nameof(PulseEndpoints)).LogWarning(
            "Configured public URL {Configured} ({ConfiguredSource}) was refused ({Reason}); the issuer/authorization/token/userinfo/end-session entries will be omitted from /.well-known/openid-configuration and Pulse will not host the OIDC token endpoint.",
            presentation.ConfiguredUrl, presentation.ConfiguredSource, presentation.Reason);
    }

    /// <summary>
    /// Builds the discovery document: the embedded provider endpoints rebased onto
    /// the presentation URL, the token issuer, and the serving URL's jwks_uri.
    /// </summary>
    /// <remarks>
    /// <paramref name="servingBase"/> is the URL the handler is invoked on (used for
    /// jwks_uri and as the fallback presentation base); <paramref name="tokenIssuer"/>
    /// must equal the token "iss" claim.
    /// </remarks>
    public static OpenIdConnectConfiguration BuildOpenIdConfiguration(
        string servingBase, string tokenIssuer, string? presentationBase = null)
    {
        // The embedded provider document supplies the endpoint paths and supported-value lists;
        // only the endpoint hosts are rewritten.
        var document = AuthentikOpenIdDiscovery.Document();

        // Supported-value lists are copied with ToList so the returned configuration does not
        // share collections with the embedded document; a null list stays null.
        return new OpenIdConnectConfiguration
        {
            Issuer = tokenIssuer,
            AuthorizationEndpoint = Rebase(document.AuthorizationEndpoint, presentationBase ?? servingBase),
            TokenEndpoint = Rebase(document.TokenEndpoint, presentationBase ?? servingBase),
            UserInfoEndpoint = Rebase(document.UserInfoEndpoint, presentationBase ?? servingBase),
            EndSessionEndpoint = Rebase(document.EndSessionEndpoint, presentationBase ?? servingBase),
            ResponseTypesSupported = document.ResponseTypesSupported?.ToList(),
            ResponseModesSupported = document.ResponseModesSupported?.ToList(),
            GrantTypesSupported = document.GrantTypesSupported?.ToList(),
            SubjectTypesSupported = document.SubjectTypesSupported?.ToList(),
            IdTokenSigningAlgValuesSupported = document.IdTokenSigningAlgValuesSupported?.ToList(),
            ScopesSupported = document.ScopesSupported?.ToList(),
            TokenEndpointAuthMethodsSupported = document.TokenEndpointAuthMethodsSupported?.ToList(),
            ClaimsSupported = document.ClaimsSupported?.ToList(),
            CodeChallengeMethodsSupported = document.CodeChallengeMethodsSupported?.ToList(),
            JwksUri = $"{servingBase}/.well-known/jwks"
        };
    }

    /// <summary>
    /// Re-points an embedded endpoint onto the given base, path-preserving. A null
    /// endpoint stays null; a malformed endpoint URI stays as embedded.
    /// </summary>
    internal static string? Rebase(Uri? endpoint, string presentationBase)
    {
        // An endpoint missing from the embedded document is left out of the published
        // configuration rather than being invented from the base.
        if (endpoint is null)
        {
            return null;
        }

        try
        {
            return PulseIssuer.Rebase(endpoint, presentationBase).ToString();
        }
        catch (UriFormatException)
        {
            // Only UriFormatException is caught, so a malformed base leaves the embedded URL
            // unchanged instead of failing the whole discovery request.
            return endpoint.ToString();
        }
    }

    public static void MapClientEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapModuleEndpoints("Clients.Add", "Add Client", "Adds a new client to the Pulse for OIDC authentication.", async (ClientDto client, ISender sender, CancellationToken cancellationToken) =>
        {
            var result = await sender.Send(new AddClientCommand(client), cancellationToken);
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        }, operation =>
        {
            operation.RequestBody = new OpenApiRequestBody
            {
                Required = true,
                Content = new Dictionary<string, OpenApiMediaType>
                {
                    ["application/json"] = new OpenApiMediaType
                    {
                        Example = new JsonObject
                        {
                            ["cid"] = "New Client Id"
                        }
                    }
                }
            };
            return operation;
        });

        app.MapModuleEndpoints("Clients.GetAll", "Get Client List", "Gets the list of clients registered in the Pulse for OIDC authentication.", async (ISender sender, CancellationToken cancellationToken) =>
        {
            var result = await sender.Send(new GetClientsQuery(), cancellationToken);
            // Strip the raw secret from every entry on the wire.
            return result.IsSuccess ? Results.Ok(result.Value!.Select(WithoutSecret).ToList()) : result.Error.ToHttpResult();
        }, operation =>
        {
            operation.Responses["200"] = new OpenApiResponse
            {
                Description = "List of Clients",
                Content = new Dictionary<string, OpenApiMediaType>
                {
                    ["application/json"] = new()
                    {
                        Example = new JsonArray
                        {
                            (new JsonObject
                            {
                                ["id"] = 12,
                                ["cid"] = "Client name",
                                ["rl"] = new JsonArray("Client redirect url"),
                                ["gl"] = new JsonArray("client_credentials", "refresh_token"),
                                ["sl"] = new JsonArray("openid", "profile", "email"),
                                ["te"] = 3600,
                                ["re"] = 2592000,
                                ["en"] = true,
                                ["cd"] = DateTime.Now
                            })
                        }
                    }
                }
            };
            return operation;
        });

        app.MapModuleEndpoints("Clients.Get", "Get Client", "Gets a single client registered in the Pulse for OIDC authentication.", async (string id, ISender sender, CancellationToken cancellationToken) =>
        {
            var result = await sender.Send(new GetClientQuery(id), cancellationToken);
            // The single-client response is stripped of its secret the same way as the list
            // response.
            return result.IsSuccess ? Results.Ok(WithoutSecret(result.Value!)) : result.Error.ToHttpResult();
        }, operation =>
        {
            operation.Responses["200"] = new OpenApiResponse
            {
                Description = "A single Client",
                Content = new Dictionary<string, OpenApiMediaType>
                {
                    ["application/json"] = new()
                    {
                        Example = new JsonObject
                        {
                            ["id"] = 12,
                            ["cid"] = "Client name",
                            ["rl"] = new JsonArray("Client redirect url"),
                            ["gl"] = new JsonArray("client_credentials", "refresh_token"),
                            ["sl"] = new JsonArray("openid", "profile", "email"),
                            ["te"] = 3600,
                            ["re"] = 2592000,
                            ["en"] = true,
                            ["cd"] = DateTime.Now
                        }
                    }
                }
            };
            return operation;
        });

        app.MapModuleEndpoints("Clients.Update", "Update Client", "Updates a client registered in the Pulse for OIDC authentication.", async Task<IResult> (string id, ClientDto client, ISender sender, CancellationToken cancellationToken) =>
        {
            // The route id overrides any client id in the body, so a body cannot rename or target
            // a different client.
            client.ClientId = id;
            // The secret is cleared before dispatch so an update never changes the stored secret
            // through this endpoint.
            client.ClientSecret = null;
            var result = await sender.Send(new UpdateClientCommand(id, client), cancellationToken);
            return result.IsSuccess ? Results.Ok() : result.Error.ToHttpResult();
        }, operation =>
        {
            operation.RequestBody = new OpenApiRequestBody
            {
                Required = true,
                Content = new Dictionary<string, OpenApiMediaType>
                {
                    ["application/json"] = new OpenApiMediaType
                    {
                        Example = new JsonObject
                        {
                            ["cid"] = "Client name",
                            ["rl"] = new JsonArray("Client redirect url"),
                            ["gl"] = new JsonArray("client_credentials", "refresh_token"),
                            ["sl"] = new JsonArray("openid", "profile", "email"),
                            ["te"] = 3600,
                            ["re"] = 2592000,
                            ["en"] = true
                        }
                    }
                }
            };
            return operation;
        });

        app.MapModuleEndpoints("Clients.Delete", "Delete Client", "Deletes a client registered in the Pulse for OIDC authentication.", async Task<IResult> (string id, ISender sender, CancellationToken cancellationToken) =>
        {
            var result = await sender.Send(new DeleteClientCommand(id), cancellationToken);
            return result.IsSuccess ? Results.Ok() : result.Error.ToHttpResult();
        });
    }

    public static void MapCertificateEndpoints(this IEndpointRouteBuilder app)
    {
        // `format` is optional. Only an authenticated API administrator may choose it
        // (defaulting to `pfx`); everyone else gets the public X.509 certificate.
        app.MapModuleEndpoints("Trust.ExportCertificate", "Export Pulse certificate", "Returns the Pulse signing certificate for distribution to a trusting Portal/Agent as a PFX (with private key, trust-distribution operator only) or a DER-encoded X.509 CER (public; everyone).", async Task<IResult> (
            HttpContext httpContext, ISender sender, [AsParameters] ExportQuery query, CancellationToken cancellationToken) =>
        {
            // Only an authenticated caller in the API-administrator role may pick the format; the
            // null-coalescing on IsAuthenticated treats a missing identity as anonymous, so that
            // caller is forced to "cer".
            var isTrustDistributor = (httpContext.User.Identity?.IsAuthenticated ?? false) && httpContext.User.IsApiAdministrator();
            // An administrator who sends no format gets "pfx"; a non-administrator's requested
            // format is ignored entirely, never merely validated.
            var format = isTrustDistributor ? (query.Format ?? "pfx") : "cer";
            var result = await sender.Send(new ExportCertificateQuery(format), cancellationToken);

            if (!result.IsSuccess)
            {
                return result.Error.ToHttpResult();
            }

            // The switch keys on the same format string that was sent to the query, so the content
            // type always matches what was exported; any value other than "cer" or "pem"
            // (including "pfx" and unknown values that succeeded) is labelled PKCS#12.
            var (contentType, fileName) = format.ToLowerInvariant() switch
            {
                "cer" => ("application/x-x509-ca-cert", "pulse-certificate.cer"),
                "pem" => ("application/x-pem-file", "pulse-certificate.pem"),
                _ => ("application/x-pkcs12", "pulse-certificate.pfx")
            };

            return Results.File(result.Value!, contentType, fileName);
        });

        app.MapModuleEndpoints("Trust.GenerateCertificate", "Generate Pulse certificate", "Generates a new Pulse signing certificate and returns the EffectiveConfiguration to feed back into Pulse:Certificate:* (a monitor/encryption config, a new parent or issuer signing cert, plus the self-signed expiry release for the old certificate). Role or lifetime grants above the trust-distribution default are gated on the Api.Administrators group claim.", async Task<IResult> (
            GenerateCertificateRequest? request, ISender sender, CancellationToken cancellationToken) =>
        {
            // A null request body is passed through as is; applying defaults and gating on the
            // administrators claim are left to the command handler.
            var result = await sender.Send(new GenerateCertificateCommand(request), cancellationToken);
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        });
    }

    public static void MapUserEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapModuleEndpoints("Users.Authenticate", "Authenticate user", "Authenticates a user in the Pulse for OIDC authentication.", async Task<IResult> (AuthenticateUserCommand command, ISender sender, CancellationToken cancellationToken) =>
        {
            var result = await sender.Send(command, cancellationToken);
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        });
    }

    public static void MapMessageEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapModuleEndpoints("Messages.Receive", "Write a message", "", async Task<IResult> (
            IPulse pulse, InstanceTokenStore tokenStore, ILocalInstanceWriter localWriter,
            MessageForwardSignal forwardSignal, IHubContext<UIHub, IUIHubClient> uiHub, ILogger<Program> logger,
            MessagePayloadDto payload) =>
        {
            // Any tag other than SIN or Error is normalised to the default tag before routing, so
            // the SIN branch below only sees a genuine SIN tag.
            if (payload.Tag != MessageTags.SIN.Value && payload.Tag != MessageTags.Error.Value)
                payload.Tag = MessageTags.Default.Value;

            Instance? instance = null;
            // A SIN message with a source bypasses instance lookup and token resolution; it is
            // stored first and then processed, so a processing failure still leaves the written
            // message behind.
            if (payload.Tag == MessageTags.SIN.Value && payload.Source is not null)
            {
                var message = Message.Create(payload);
                if (message.IsFailure)
                {
                    return message.Error.ToHttpResult();
                }

                await pulse.WriteMessage(message.Value!);

                var sinResult = await pulse.ProcessSinMessage(message.Value!);
                return sinResult.IsSuccess ? Results.Ok() : sinResult.Error.ToHttpResult();
            }

            // A recognised instance token overrides whatever instance name the payload carried; an
            // unknown token leaves the sent name in place rather than failing.
            if (payload.InstanceToken is not null)
            {
                var instanceName = tokenStore.FindByToken(payload.InstanceToken);
                if (instanceName is not null)
                {
                    payload.InstanceName = instanceName;
                }
            }

            instance = await pulse.GetInstance(payload.InstanceName);

            // Without a resolved instance and a message name the request falls through to 422, so
            // an unknown instance is never queued or written.
            if (instance is not null && payload.Name is not null)
            {
                var message = Message.Create(payload);
                if (message.IsFailure)
                {
                    return message.Error.ToHttpResult();
                }

                // A message for this Pulse's own instance is written and broadcast here.
                if (await IsLocalInstance(pulse, instance.Name))
                {
                    var write = await localWriter.WriteAndBroadcast(message.Value!, uiHub, logger);
                    return write.IsSuccess ? Results.Ok() : write.Error.ToHttpResult();
                }

                // Other messages go to the forward queue; a full queue answers 503.
                return forwardSignal.TryEnqueue(message.Value!)
                    ? Results.Ok()
                    : Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            }

            return Results.UnprocessableEntity();
        });

        app.MapModuleEndpoints("Messages.GetLocal", "Get local messages", "", async (IPulse pulse, ITmLocalStore localStore, string i) =>
        {
            // The ok result is built before Respond is called, so GetMessages runs even when
            // Respond chooses a different response for the instance.
            return await TmArchiveEndpoints.Respond(
                localStore, i, CancellationToken.None,
                ok: Results.Ok(await pulse.GetMessages(i)));
        });

        app.MapModuleEndpoints("Messages.SetLocal", "Save local messages", "", async Task<IResult> (IPulse pulse, ITmLocalStore localStore, string i, System.IO.Pipelines.PipeReader msgs) =>
        {
            // Replacing a managed instance's message store is refused.
            if (await localStore.IsManaged(i, CancellationToken.None))
            {
                return Results.Conflict(new { error = "ManagedInstance" });
            }

            // The request body is streamed straight from the pipe reader into the store, so it is
            // not buffered in memory first.
            await pulse.WriteMessages(i, msgs);
            return Results.Ok();
        });

        app.MapModuleEndpoints("Messages.SetLocalMpac", "Save local messages (mpac)", "", async Task<IResult> (IPulse pulse, ITmLocalStore localStore, string i, System.IO.MemoryStream msgs) =>
        {
            if (await localStore.IsManaged(i, CancellationToken.None))
            {
                return Results.Conflict(new { error = "ManagedInstance" });
            }

            // A false result from the mpac write is reported as 400 with a generic message; no
            // detail from the store reaches the caller.
            if (await pulse.WriteMessagesMpac(i, msgs))
            {
                return Results.Ok();
            }

            return Results.BadRequest("Server error");
        });

        app.MapModuleEndpoints("Messages.GetLocalMpac", "Save local messages (mpac)", "", async (IPulse pulse, ITmLocalStore localStore, string i) =>
        {
            return await TmArchiveEndpoints.Respond(
                localStore, i, CancellationToken.None,
                ok: Results.Bytes(await pulse.GetMessagesMpac(i), "application/octet-stream", $"{i}.mpac", enableRangeProcessing: true));
        });

        app.MapModuleEndpoints("Messages.List", "Get message list", "", async (IPulse pulse, ITmLocalStore localStore, string i) =>
        {
            return await TmArchiveEndpoints.Respond(
                localStore, i, CancellationToken.None,
                ok: Results.Ok(await pulse.GetMessageList(i)));
        });

        app.MapModuleEndpoints("Messages.Op", "Write a operation message", "Allows you to post a message.", async (MessagePayloadDto payload, IPulse pulse, ILocalInstanceWriter localWriter, InstanceTokenStore tokenStore, IHubContext<UIHub, IUIHubClient> uiHub, ILogger<Program> logger) =>
        {
            Message? message;
            Instance? instance = null;
            // Unlike Messages.Receive, this SIN branch also requires a registration, and the tag
            // is checked before default-tag normalisation, so only a payload that already sends
            // the SIN tag takes it.
            if (payload.Tag == MessageTags.SIN.Value && payload.Source is not null && payload.Registration is not null)
            {
                var created = Message.Create(payload);
                message = created.IsSuccess ? created.Value : null;

                // The null check here answers 400 rather than mapping a domain error, so every
                // failure on this endpoint is reported as "Message invalid".
                if (message is null)
                {
                    return Results.BadRequest("Message invalid");
                }

                await pulse.WriteMessage(message);

                var result = await pulse.ProcessSinMessage(message);

                if (result.IsSuccess)
                {
                    return Results.Ok();
                }

                return Results.BadRequest("Message invalid");
            }
            else if (payload.InstanceToken is not null)
            {
                var instanceName = tokenStore.FindByToken(payload.InstanceToken);

                if (instanceName is not null)
                {
                    payload.InstanceName = instanceName;
                }
            }

            instance = await pulse.GetInstance(payload.InstanceName);

            // Set default tag if none sent
            if (payload.Tag != MessageTags.SIN.Value && payload.Tag != MessageTags.Error.Value)
            {
                payload.Tag = MessageTags.Default.Value;
            }

            if (instance is not null && payload.Name is not null)
            {
                var created = Message.Create(payload);
                message = created.IsSuccess ? created.Value : null;
                if (message is not null)
                {
                    // This endpoint always uses the fallback writer and never the forward queue,
                    // whether the instance is local or not.
                    await localWriter.WriteAndBroadcastFallback(message, uiHub, logger);
                    return Results.Ok();
                }
            }

            return Results.BadRequest("Message invalid");
        });
    }

    /// <summary>
    /// Returns a snapshot of the in-memory metrics counters and gauges.
    /// </summary>
    public static void MapMetricsEndpoints(this IEndpointRouteBuilder app)
    {
        // A new snapshot is built on every call, so each response reflects the counters at that
        // moment.
        app.MapGet("metrics", () => Results.Ok(new PulseMetrics.Snapshot()))
            .WithTags("Diagnostics")
            .WithSummary("Get Pulse metrics")
            .WithDescription("Returns a point-in-time snapshot of Pulse's observability counters and gauges (architecture.md §12 Phase 0a): identity-cache effectiveness, reconciliation throughput/duration, per-instance replication lag, and storage decrypt-failure counters. Read from in-memory state only (no DB query on the read path), so it is safe to poll.")
            .Produces<PulseMetrics.Snapshot>(StatusCodes.Status200OK)
            .Produces(StatusCodes.Status500InternalServerError)
            .WithOpenApi();
    }

    public static void MapIPEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapModuleEndpoints("IP.Get", "Get IP list", "", async Task<IResult> (int? skip, int? take, ISender sender, string query = "") =>
        {
            // Omitted paging defaults to skip 0 and take 50; for example, a request with only
            // take=10 returns the first ten entries matching the query.
            var result = await sender.Send(new Selravo.Pulse.Application.IP.GetIPListQuery(skip ?? 0, take ?? 50, query));
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        });

        app.MapModuleEndpoints("IP.Update", "Update IP list", "", async Task<IResult> (List<Selravo.Pulse.Shared.IP.IpEntryDto> ips, ISender sender) =>
        {
            var result = await sender.Send(new Selravo.Pulse.Application.IP.UpdateIPListCommand(ips));
            return result.IsSuccess ? Results.Ok() : result.Error.ToHttpResult();
        });
    }

    /// <summary>
    /// Replication stream and export-backlog endpoints for instance synchronisation.
    /// </summary>
    public static void MapInstanceSyncEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapModuleEndpoints("Instances.OutboundStreams", "Get outbound replication streams", "Returns the instance-level outbound MPAC-SYNC stream heads (architecture.md §7.9) plus the per-source state when the health_report source is supplied. This Pulse is the single replicator, so none of these streams has a producer Pulse queue; a retained entry accumulates until the target instance applies it. `?source=` selects the per-source pending count and function-queue depth to surface (default healthreport).", async Task<IResult> (ISender sender, string source = MpacRedactionKey.SourceHealthReport) =>
        {
            var result = await sender.Send(new GetOutboundReplicationStreamsQuery(source));
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        });

        app.MapModuleEndpoints("Instances.ExportBacklog", "Export the function-request backlog", "Pulse-side large-transfer path (architecture.md §7.3.2): the entire backlog — every ExportRequest, held back or sent — in one authorized MPAC v2 stream parked as the instanceId/exportbacklog.mpac artifact. Feeds the single mass-catch-up drain that replaces per-place fetches (issue #154); bounded by the outbox's maxEntries cap until the drain lowers it. `?source=` selects the per-source outbox to export (default healthreport).", async Task<IResult> (ISender sender, string source = MpacRedactionKey.SourceHealthReport) =>
        {
            var result = await sender.Send(new ExportExportBacklogQuery(source));
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        });

        app.MapModuleEndpoints("Instances.LoadExportBacklog", "Load the export backlog and plan the drain", "Inbound large-transfer path (architecture.md §7.3.5 / §7.3.7): reads the instanceId/exportbacklog.mpac artifact at {volumePath}, dispatches its ExportRequests on the authorized Value-Princess stream, and returns the artifact plus the backlog-adjusted function-queue size. Pulse owns rate control (the Agent reports its spare function-queue capacity in the body — never hardcoded), so the function queue temporarily exceeds the steady-state ceiling to absorb the backlog with no spillover-fetch backflow. `?source=` selects the per-source outbox and committed state (default healthreport).", async Task<IResult> (
            PulseLoadExportBacklogRequest request, ISender sender, string source = MpacRedactionKey.SourceHealthReport) =>
        {
            // The spare function-queue capacity comes from the request body and is passed through
            // unchanged to the command.
            var result = await sender.Send(new LoadExportBacklogCommand(request.VolumePath, request.FunctionQueueSpareCapacity, source));
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        });
    }

    /// <summary>
    /// Downgrades one instance from the managed format to the legacy format; gated on
    /// the API-administrators role.
    /// </summary>
    public static void MapManagedInstanceDowngradeEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapModuleEndpoints("Instances.DowngradeFormat", "Downgrade an instance from the Pulse2-managed format", "Phase 3 decisive legacy downgrade (architecture.md §8.3, issue #155): re-emits one instance's Pulse store as plain legacy-Pulse MPAC v2, drops the local `tm` bundle, and clears the managed flag in ONE serialized transaction (an interrupted run restores the whole previous state). Gated on the Pulse API-administrators role (D21/§14 decision 4); Pulse removal remains gated on the Portal health_report consumer. Refuses while the instance has a Pulse2 migration draft.", [AuthorizeRole(IdentityProviderRoleGroup.ApiAdministrators)] async Task<IResult> (
            string name, ISender sender) =>
        {
            var result = await sender.Send(new DowngradeManagedInstanceCommand(name));
            // Success returns 204 with no body; every failure goes through the shared error
            // mapping.
            return result.IsSuccess ? Results.NoContent() : result.Error.ToHttpResult();
        });
    }
#endif
}
