/*
 * Maps the Historian HTTP API onto a route builder: a logout route, plus an /api group with
 * dataset, tag, data and collector-status endpoints. Most handlers follow the same path. They
 * unescape the route values, send a MediatR request through ISender, and turn the returned result
 * into an HTTP result. The OpenAPI callbacks replace the generated request bodies and responses
 * with examples, some of whose timestamps come from ExampleTimestamps when the document is built.
 * The two SSE endpoints check the dataset and patterns, set event-stream headers and register a
 * connection with ISseConnectionManager. They then write an initial snapshot through
 * SendInitialTVQs or SendInitialTagInfos and hand over to StreamEvents, which drains the
 * connection's channel through WriteSseDataEvent and WriteSseTagEvent; the connection is
 * unregistered in a finally block. Every /api route calls RequireHistorianAuth with the
 * configuration given to Map.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selravo.Core.Domain.Abstractions;
using Selravo.Historian.Application.Collectors;
using Selravo.Historian.Application.Data;
using Selravo.Historian.Application.Datasets;
using Selravo.Historian.Application.Tags;
using Selravo.Historian.Auth;
using Selravo.Historian.Shared;
using Selravo.Historian.Domain.API;
using Selravo.Starter.Services.Historian;
using Selravo.Historian.Sse;
using JsonOptions = Microsoft.AspNetCore.Http.Json.JsonOptions;

namespace Selravo.Historian;

/// <summary>
/// Static class holding the Map extension method and the private SSE helpers it uses. Apart from
/// the read-only WriteRetryDelay it keeps no state between requests; each stream works only with
/// the HttpContext and connection passed into it.
/// </summary>
public static class HistorianEndpoints
{
    /// <summary>
    /// Wait after a failed SSE write before attempting the heartbeat.
    /// </summary>
    private static readonly TimeSpan WriteRetryDelay = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Each property is computed on every access, so the documentation shows timestamps relative to
    /// the moment the OpenAPI document is built.
    /// </summary>
    private static class ExampleTimestamps
    {
        /// <summary>
        /// Reads the clock again on every access. Two properties read a moment apart, such as
        /// QueryStart and QueryEnd, can therefore differ by more than their nominal offsets by the
        /// time that passed between the reads.
        /// </summary>
        private static DateTime Now => DateTime.UtcNow;
        /// <summary>
        /// Uses the server's local time zone, so IsoLocal and IsoWithOffset in the rendered
        /// documentation show the host's clock and UTC offset, not the reader's.
        /// </summary>
        private static DateTime LocalNow => DateTime.Now;
        /// <summary>
        /// A 20-minute window ending now, matching the `-20m` style of relativeStart.
        /// </summary>
        public static string QueryStart => Now.AddMinutes(-20).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        /// <summary>
        /// Three "f" digits give milliseconds, for example ".045". The trailing Z is not a format
        /// specifier, so it is copied literally to mark the value as UTC.
        /// </summary>
        public static string QueryEnd => Now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        /// <summary>
        /// 20.1 minutes ago, 6 seconds before QueryStart, showing a leading boundary point just
        /// before the window.
        /// </summary>
        public static string LeadingBoundary => Now.AddMinutes(-20.1).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        /// <summary>
        /// 19.6 minutes back is 24 seconds after QueryStart, so it falls inside the window. The
        /// read example uses it both as the first tag's last point and as that tag's second data
        /// point.
        /// </summary>
        public static string DataPoint1 => Now.AddMinutes(-19.6).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        /// <summary>
        /// 1.5 minutes back, 90 seconds before QueryEnd. In the read example it is the second tag's
        /// last point and its final data point.
        /// </summary>
        public static string DataPoint2 => Now.AddMinutes(-1.5).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        /// <summary>
        /// 20.05 minutes ago, 3 seconds before QueryStart, another point just ahead of the window.
        /// </summary>
        public static string DataPoint3 => Now.AddMinutes(-20.05).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        /// <summary>
        /// 18.5 minutes back, 90 seconds after QueryStart. It is used only in the example body of
        /// the multi-tag write.
        /// </summary>
        public static string DataPoint4 => Now.AddMinutes(-18.5).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        /// <summary>
        /// Local time with no offset or Z suffix, to show the unqualified ISO form.
        /// </summary>
        public static string IsoLocal => LocalNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffff");
        /// <summary>
        /// Six "f" digits give microsecond precision, for example ".123456", followed by a literal
        /// Z, in the UTC form listed for the start parameter.
        /// </summary>
        public static string IsoUtc => Now.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");
        /// <summary>
        /// zzz appends the local UTC offset, for example +02:00.
        /// </summary>
        public static string IsoWithOffset => LocalNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffzzz");
        /// <summary>
        /// Whole Unix seconds, then milliseconds and microseconds padded to three digits each,
        /// giving six fractional digits, for example 1700000000.123456.
        /// </summary>
        public static string UnixTimestamp => new DateTimeOffset(Now).ToUnixTimeSeconds().ToString() + "." + Now.Millisecond.ToString("000") + Now.Microsecond.ToString("000");
    }

    /// <summary>
    /// Registers every route in one pass and returns the same builder it was given, so calls can be
    /// chained. The configuration is used only as the argument to RequireHistorianAuth on each /api
    /// endpoint. The logout route is mapped without that requirement.
    /// </summary>
    public static IEndpointRouteBuilder Map(this IEndpointRouteBuilder builder, IConfiguration configuration)
    {
        // Signs out of both the OpenID Connect and the local cookie scheme. The endpoint is hidden
        // from the OpenAPI document.
        builder.MapGet("/auth/logout", async (HttpContext httpContext) =>
        {
            // The scheme names are string literals, so renaming either scheme in the
            // authentication setup means changing them here as well. The lambda never awaits and
            // returns the sign-out result straight away.
            return Results.SignOut(authenticationSchemes: ["OpenIdConnect", "Selravo.Historian.Auth"]);
        }).ExcludeFromDescription();

        // Every route below is mapped on this group, so its full path starts with /api, for
        // example /api/datasets/{dataset}/tags.
        var apiBuilder = builder.MapGroup("/api");
        // Lists datasets through GetDatasetsQuery. Even though the route names no dataset, a
        // failed result is returned as 404 with the error as the body.
        apiBuilder.MapGet("/datasets", async (ISender sender, CancellationToken cancellationToken) =>
        {
            // Minimal APIs bind a CancellationToken parameter to the request-aborted token, so a
            // client that disconnects cancels the MediatR request.
            var result = await sender.Send(new GetDatasetsQuery(), cancellationToken);

            // Success returns 200 with result.Value serialised by the app's JSON options.
            return result.IsSuccess
                ? Results.Ok(result.Value)
                : Results.NotFound(result.Error);
        })
        .RequireHistorianAuth(configuration)
        .Produces<List<Dataset>>()
        .WithSummary("Get a list of all datasets")
        .WithTags("Datasets")
        .WithOpenApi(endpoint =>
        {
            // The short keys appear only in this example. Editing them changes the documentation,
            // not the shape that Dataset actually serialises to.
            var response = new OpenApiResponse()
            {
                Description = "List of Datasets",
                Content = new Dictionary<string, OpenApiMediaType>()
                {
                    ["application/json"] = new()
                    {
                        Example = new JsonArray()
                        {
                            new JsonObject()
                            {
                                ["n"] = "OPCUA Demo",
                                ["pa"] = 0,
                                ["ps"] = 0,
                                ["ldt"] = 100,
                                ["lda"] = 30,
                                ["s"] = 123.45,
                                ["c"] = 97831,
                                ["a"] = 640.53
                            },
                            new JsonObject()
                            {
                                ["n"] = "MQTT Demo",
                                ["pa"] = 0,
                                ["ps"] = 0,
                                ["ldt"] = 100,
                                ["lda"] = 30,
                                ["s"] = 133.45,
                                ["c"] = 56034,
                                ["a"] = 345.28
                            }
                        }
                    }
                },
            };

            // Replaces the generated 200 response so the document shows this example.
            endpoint.Responses["200"] = response;

            // The returned object becomes the documented operation, so the example is lost unless
            // the mutated endpoint is returned.
            return endpoint;
        });

        // Returns one dataset by name. A failed lookup becomes 404 with the handler's error as the
        // body.
        apiBuilder.MapGet("/datasets/{dataset}", async (string dataset, ISender sender, CancellationToken cancellationToken) =>
        {
            // The route segment is unescaped again, so names containing characters such as '/' can
            // be sent percent-encoded. A name that itself contains '%' must be encoded twice, or
            // it is decoded a second time here.
            var unencodedDataset = Uri.UnescapeDataString(dataset);
            // The unescaped name, not the raw route value, is what GetDatasetQuery receives.
            var result = await sender.Send(new GetDatasetQuery(unencodedDataset), cancellationToken);

            // Same mapping as the list route: 200 with the value, or 404 with the error.
            return result.IsSuccess
                ? Results.Ok(result.Value)
                : Results.NotFound(result.Error);
        })
        .RequireHistorianAuth(configuration)
        .Produces<Dataset>()
        .WithSummary("Get a dataset by name")
        .WithTags("Datasets")
        .WithOpenApi(endpoint =>
        {
            // The example is a single object with the same values as the first element of the list
            // example.
            var response = new OpenApiResponse()
            {
                Description = "A single Dataset",
                Content = new Dictionary<string, OpenApiMediaType>()
                {
                    ["application/json"] = new()
                    {
                        Example = new JsonObject()
                        {
                            ["n"] = "OPCUA Demo",
                            ["pa"] = 0,
                            ["ps"] = 0,
                            ["ldt"] = 100,
                            ["lda"] = 30,
                            ["s"] = 123.45,
                            ["c"] = 97831,
                            ["a"] = 640.53
                        }
                    }
                },
            };

            // Overwrites the generated 200 response, so the example is the one readers see.
            endpoint.Responses["200"] = response;

            return endpoint;
        });

        // The check reuses GetDatasetQuery, so it costs a full dataset lookup and then discards
        // everything except whether the lookup succeeded.
        apiBuilder.MapGet("/datasets/{dataset}/exists", async (string dataset, ISender sender, CancellationToken cancellationToken) =>
        {
            // Unescaped the same way as the get route, so both routes accept the same encoded
            // names.
            var unencodedDataset = Uri.UnescapeDataString(dataset);
            var result = await sender.Send(new GetDatasetQuery(unencodedDataset), cancellationToken);

            // Always answers 200 with true or false; a missing dataset is not reported as 404
            // here.
            return Results.Ok(result.IsSuccess);
        })
        .RequireHistorianAuth(configuration)
        .Produces<bool>()
        .WithSummary("Check if a dataset exists")
        .WithTags("Datasets")
        .WithOpenApi(endpoint =>
        {
            var response = new OpenApiResponse()
            {
                Description = "A dataset exists",
                Content = new Dictionary<string, OpenApiMediaType>()
                {
                    ["application/json"] = new()
                    {
                        Example = true
                    }
                },
            };

            endpoint.Responses["200"] = response;

            return endpoint;
        });

        // The dataset name comes from the route and the new settings come from the body. Both go
        // to UpdateDatasetCommand, so the route, not any name in the body, chooses which dataset
        // is changed.
        apiBuilder.MapPost("/datasets/{dataset}", async (string dataset, [FromBody] DatasetPatch datasetInfo, ISender sender, CancellationToken cancellationToken) =>
        {
            var unencodedDataset = Uri.UnescapeDataString(dataset);
            // The whole DatasetPatch is passed on. Which of its fields are applied is up to the
            // command handler.
            var result = await sender.Send(new UpdateDatasetCommand(unencodedDataset, datasetInfo), cancellationToken);

            // Success returns 200 with no body.
            return result.IsSuccess
                ? Results.Ok()
                : Results.NotFound(result.Error);
        })
        .RequireHistorianAuth(configuration)
        .Accepts<DatasetPatch>("application/json")
        .WithSummary("Update a dataset")
        .WithTags("Datasets")
        .Produces(200)
        .Produces(404)
        .WithOpenApi(endpoint =>
        {
            // Replaces the generated request body so the document carries this example.
            endpoint.RequestBody = new OpenApiRequestBody()
            {
                Required = true,
                Content = new Dictionary<string, OpenApiMediaType>()
                {
                    ["application/json"] = new()
                    {
                        Example = new JsonObject()
                        {
                            ["n"] = "OPCUA Demo",
                            ["pa"] = 90,
                            ["ps"] = 0,
                            ["ldt"] = 100,
                            ["lda"] = 30
                        }
                    }
                }
            };

            // The example only documents the body; binding still deserialises into DatasetPatch.
            return endpoint;
        });

        // Create takes everything from the body. POST /api/datasets creates a dataset, while POST
        // /api/datasets/{dataset} updates the one named in the route.
        apiBuilder.MapPost("/datasets", async ([FromBody] DatasetPatch datasetInfo, ISender sender, CancellationToken cancellationToken) =>
        {
            // There is no route value here, so nothing is unescaped. Any name travels inside
            // DatasetPatch exactly as sent.
            var result = await sender.Send(new AddDatasetCommand(datasetInfo), cancellationToken);

            // The error decides the status code through ToHttpResult, unlike the update endpoint,
            // which always maps failure to 404.
            return result.IsSuccess
                ? Results.Ok()
                : result.Error.ToHttpResult();
        })
        .RequireHistorianAuth(configuration)
        .Accepts<DatasetPatch>("application/json")
        .WithSummary("Create a dataset")
        .WithTags("Datasets")
        .Produces(200)
        .Produces(400)
        .WithOpenApi(endpoint =>
        {
            // Example body for creation, built in the same way as the update example.
            endpoint.RequestBody = new OpenApiRequestBody()
            {
                Required = true,
                Content = new Dictionary<string, OpenApiMediaType>()
                {
                    ["application/json"] = new()
                    {
                        Example = new JsonObject()
                        {
                            ["n"] = "OPCUA Demo",
                            ["pa"] = 90,
                            ["ps"] = 0,
                            ["ldt"] = 100
                        }
                    }
                }
            };

            // Returns the endpoint with the example request body attached.
            return endpoint;
        });

        // Like create, delete maps failure through ToHttpResult, so the status code depends on the
        // error rather than being fixed at 404.
        apiBuilder.MapDelete("/datasets/{dataset}", async (string dataset, ISender sender, CancellationToken cancellationToken) =>
        {
            var unencodedDataset = Uri.UnescapeDataString(dataset);
            // The unescaped name goes to DeleteDatasetCommand.
            var result = await sender.Send(new DeleteDatasetCommand(unencodedDataset), cancellationToken);

            return result.IsSuccess
                ? Results.Ok()
                : result.Error.ToHttpResult();
        })
        .RequireHistorianAuth(configuration)
        .WithSummary("Delete a dataset")
        .WithTags("Datasets")
        .Produces(200)
        .Produces(404)
        .WithOpenApi(endpoint =>
        {
            // Overrides the summary set by WithSummary above for the OpenAPI document.
            endpoint.Summary = "Delete a dataset by name";
            // The interpolated string has no placeholders, so it is simply a constant.
            endpoint.Description = $"Deletes the specified dataset.";

            // Returns the endpoint with the overridden summary and the description.
            return endpoint;
        });

        // Minimal APIs bind the simple parameters query and contains from the query string because
        // they are not route values, for example /api/datasets/{dataset}/tags?contains=TT.
        apiBuilder.MapGet("/datasets/{dataset}/tags", async (string dataset, string? query, string? contains, ISender sender, CancellationToken cancellationToken) =>
        {
            var unencodedDataset = Uri.UnescapeDataString(dataset);
            // query and contains are optional and are passed through unchanged, null when absent.
            var result = await sender.Send(new GetTagsQuery(unencodedDataset, query, contains), cancellationToken);

            // The result value is returned unchanged; a failure becomes 404 with the error.
            return result.IsSuccess
                ? Results.Ok(result.Value)
                : Results.NotFound(result.Error);
        })
        .RequireHistorianAuth(configuration)
        .Produces<List<Tag>>()
        .WithSummary("Get a list of tags from a dataset")
        .WithTags("Tags")
        .WithOpenApi(endpoint =>
        {
            // Example list of one tag, including a last-point object that the write examples leave
            // out.
            var response = new OpenApiResponse()
            {
                Description = "List of Tags",
                Content = new Dictionary<string, OpenApiMediaType>()
                {
                    ["application/json"] = new()
                    {
                        Example = new JsonArray()
                        {
                            new JsonObject()
                            {
                                ["n"] = "131-TT-001.PV",
                                ["d"] = "Filler 1 Temperature",
                                ["f"] = "0.00",
                                // Engineering unit
                                ["u"] = new JsonObject { ["1"] = "°F" },
                                ["fl"] = new JsonObject
                                {
                                    ["Site"] = "Southlake",
                                    ["Site Code"] = "SL",
                                    ["Area"] = "Filling",
                                    ["Area Code"] = "131",
                                    ["Instrument"] = "Temperature",
                                    ["Instrument Code"] = "TT",
                                    ["Device"] = "1",
                                    ["Serial Number"] = "12012-30453"
                                },
                                ["t"] = "System.Double",
                                // Last data point
                                ["l"] = new JsonObject
                                {
                                    ["t"] = "2026-03-31T12:00:00Z",
                                    ["v"] = 72.353974987,
                                    ["q"] = 192,
                                    ["vs"] = "72.35"
                                },
                            }
                        }
                    }
                },
            };

            // Replaces the generated 200 response with the example above.
            endpoint.Responses["200"] = response;

            return endpoint;
        });
        // The dataset is checked before the patterns, so an unknown dataset gives 404 even when
        // the patterns are also missing or invalid.
        apiBuilder.MapGet("/datasets/{dataset}/tags/stream", async (
            string dataset,
            [FromQuery(Name = "pattern")] string[] patterns,
            HttpContext context,
            ISender sender,
            IWildcardMatcher wildcardMatcher,
            ISseConnectionManager sseManager,
            CancellationToken cancellationToken) =>
        {
            // The dataset name is unescaped before it is used for the lookup, the registration and
            // the snapshot, so all three see the same name.
            var unencodedDataset = Uri.UnescapeDataString(dataset);

            // The dataset is looked up before anything is written, so an unknown dataset is
            // rejected while the response can still carry a normal status code.
            var result = await sender.Send(new GetDatasetQuery(unencodedDataset), cancellationToken);

            // Nothing has been registered yet, so returning here leaves no connection behind.
            if (!result.IsSuccess)
            {
                // 404 with the handler's error, before any event-stream header is set.
                return Results.NotFound(result.Error);
            }

            // Every repeated pattern value in the query string binds into this array. When none is
            // given, the array is empty and this check rejects the request.
            if (patterns == null || patterns.Length == 0)
            {
                // 400 with a plain text message. No connection exists yet.
                return Results.BadRequest("At least one pattern is required");
            }

            // Validate all patterns
            foreach (var pattern in patterns)
            {
                // Only strings recognised as wildcards are syntax-checked. Plain tag names pass
                // through unchecked.
                if (wildcardMatcher.IsWildcardPattern(pattern) && !wildcardMatcher.IsValidWildcardPattern(pattern))
                {
                    // The first invalid wildcard ends validation with 400 and names that pattern.
                    // Later patterns are not checked.
                    return Results.BadRequest($"Invalid wildcard pattern: {pattern}");
                }
            }

            // Setup SSE headers
            context.Response.Headers.Append("Content-Type", "text/event-stream");
            // Headers must be set before the first body write, because once the response has
            // started they can no longer change.
            context.Response.Headers.Append("Cache-Control", "no-cache");
            // This is the last header set before registration. The first write from the snapshot
            // starts the response with these headers.
            context.Response.Headers.Append("Connection", "keep-alive");

            // Register SSE connection
            var connection = sseManager.Register(unencodedDataset, patterns, SseSubscriptionType.Tag, cancellationToken);
            // The logger is resolved from request services under the connection manager's
            // category, so disconnect messages appear under the same category as the manager's own
            // log lines.
            var logger = context.RequestServices.GetRequiredService<ILogger<SseConnectionManager>>();

            // The connection is registered before the snapshot is written. Events the manager
            // routes to it during the snapshot wait in its channel until StreamEvents reads them.
            try
            {
                // Send initial tag infos for all matching tags
                await SendInitialTagInfos(unencodedDataset, patterns, wildcardMatcher, sender, context, cancellationToken);

                // Stream events until client disconnects or channel completes
                await StreamEvents(connection, context, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Only cancellation is caught and logged at Debug level. Any other exception
                // propagates after the finally block has unregistered the connection.
                logger.LogDebug("SSE {Type} connection {ConnectionId} disconnected for dataset {Dataset} with patterns: {Patterns}",
                    SseSubscriptionType.Tag, connection.ConnectionId, unencodedDataset, string.Join(", ", patterns));
            }
            finally
            {
                // Unregistering in finally stops the manager from routing events to a closed
                // connection on every exit path.
                sseManager.Unregister(connection.ConnectionId);
            }

            // The body has already been written directly to the response, so nothing more is
            // produced here.
            return Results.Empty;
        })
        .RequireHistorianAuth(configuration)
        .Produces(200, responseType: null, contentType: "text/event-stream")
        .Produces(400)
        .Produces(401)
        .Produces(404)
        .WithSummary("Stream changes to a tag, or multiple tags', metadata (configuration changes) from a dataset")
        .WithDescription("Subscribe to realtime changes to tag metadata updates using wildcard patterns. Supports + (single level) and # (multi-level) wildcards using MQTT subscription rules.")
        .WithTags("Tags");

        // Adds tags to a dataset. The body binds as List<Tag> and goes to AddTagsCommand together
        // with the unescaped dataset name.
        apiBuilder.MapPost("/datasets/{dataset}/tags", async (string dataset, [FromBody] List<Tag> tags, ISender sender, CancellationToken cancellationToken) =>
        {
            var unencodedDataset = Uri.UnescapeDataString(dataset);
            // The tag list is passed exactly as deserialised; no tag names are unescaped here.
            var request = new AddTagsCommand(unencodedDataset, tags);
            var result = await sender.Send(request, cancellationToken);

            // Success returns 200 with no body. Any failure becomes 404 with the error.
            return result.IsSuccess
                ? Results.Ok()
                : Results.NotFound(result.Error);
        })
        .RequireHistorianAuth(configuration)
        .Accepts<List<Tag>>("application/json")
        .WithSummary("Add a list of tags to a dataset")
        .WithTags("Tags")
        .Produces(200)
        .Produces(404)
        .WithOpenApi(endpoint =>
        {
            // Example body: an array holding one tag definition.
            endpoint.RequestBody = new OpenApiRequestBody()
            {
                Required = true,
                Content = new Dictionary<string, OpenApiMediaType>()
                {
                    ["application/json"] = new()
                    {
                        Example = new JsonArray()
                        {
                            new JsonObject()
                            {
                                // The example tag omits the last-point object that the list
                                // example includes.
                                ["n"] = "131-TT-001.PV",
                                ["d"] = "Filler 1 Temperature",
                                ["f"] = "0.00",
                                // Engineering unit
                                ["u"] = new JsonObject { ["1"] = "°F" },
                                ["fl"] = new JsonObject
                                {
                                    ["Site"] = "Southlake",
                                    ["Site Code"] = "SL",
                                    ["Area"] = "Filling",
                                    ["Area Code"] = "131",
                                    ["Instrument"] = "Temperature",
                                    ["Instrument Code"] = "TT",
                                    ["Device"] = "1",
                                    ["Serial Number"] = "12012-30453"
                                },
                                ["t"] = "System.Double"
                            }
                        }
                    }
                }
            };

            // Returns the endpoint with the example request body attached.
            return endpoint;
        });

        // Updates one tag. Both route segments are unescaped separately, so a tag name containing
        // '/' can be sent as %2F inside its own segment.
        apiBuilder.MapPost("/datasets/{dataset}/tags/{tagname}", async (string dataset, string tagname, [FromBody] Tag tagInfo, ISender sender, CancellationToken cancellationToken) =>
        {
            var unencodedDataset = Uri.UnescapeDataString(dataset);
            var unencodedTagName = Uri.UnescapeDataString(tagname);
            // The route supplies the dataset and tag name. The body supplies the new tag
            // definition as a Tag.
            var request = new UpdateTagCommand(unencodedDataset, unencodedTagName, tagInfo);
            var result = await sender.Send(request, cancellationToken);

            // Any failure becomes 404, whatever its cause.
            return result.IsSuccess
                ? Results.Ok()
                : Results.NotFound(result.Error);
        })
        .RequireHistorianAuth(configuration)
        .Accepts<Tag>("application/json")
        .WithSummary("Update a tag in a dataset")
        .WithTags("Tags")
        .Produces(200)
        .Produces(404)
        .WithOpenApi(endpoint =>
        {
            // Example body: a single tag object, the same as the one in the add-tags example.
            endpoint.RequestBody = new OpenApiRequestBody()
            {
                Required = true,
                Content = new Dictionary<string, OpenApiMediaType>()
                {
                    ["application/json"] = new()
                    {
                        Example = new JsonObject()
                        {
                            ["n"] = "131-TT-001.PV",
                            ["d"] = "Filler 1 Temperature",
                            ["f"] = "0.00",
                            // Engineering unit
                            ["u"] = new JsonObject { ["1"] = "°F" },
                            ["fl"] = new JsonObject
                            {
                                ["Site"] = "Southlake",
                                ["Site Code"] = "SL",
                                ["Area"] = "Filling",
                                ["Area Code"] = "131",
                                ["Instrument"] = "Temperature",
                                ["Instrument Code"] = "TT",
                                ["Device"] = "1",
                                ["Serial Number"] = "12012-30453"
                            },
                            ["t"] = "System.Double"
                        }
                    }
                }
            };

            // Returns the endpoint with the example request body attached.
            return endpoint;
        });

        // This DELETE reads a JSON body: the names to remove come from the body, and only the
        // dataset comes from the route.
        apiBuilder.MapDelete("/datasets/{dataset}/tags", async (string dataset, [FromBody] List<string> tagnames, ISender sender, CancellationToken cancellationToken) =>
        {
            var unencodedDataset = Uri.UnescapeDataString(dataset);
            // The body's names are passed as sent, with no unescaping, unlike the tag names taken
            // from the route.
            var request = new RemoveTagsCommand(unencodedDataset, tagnames);
            var result = await sender.Send(request, cancellationToken);

            // Success returns 200 with no body. A failure becomes 404.
            return result.IsSuccess
                ? Results.Ok()
                : Results.NotFound(result.Error);
        })
        .RequireHistorianAuth(configuration)
        .Accepts<List<string>>("application/json")
        .WithSummary("Remove a list of tags from a dataset")
        .WithTags("Tags")
        .Produces(200)
        .Produces(404)
        .WithOpenApi(endpoint =>
        {
            // Example body: a plain JSON array of tag names.
            endpoint.RequestBody = new OpenApiRequestBody()
            {
                Required = true,
                Content = new Dictionary<string, OpenApiMediaType>()
                {
                    ["application/json"] = new()
                    {
                        Example = new JsonArray()
                        {
                            "131-TT-101.PV",
                            "131-FT-101.PV",
                            "131-PT-101.PV",
                            "131-FQ-101.PV"
                        }
                    }
                }
            };

            // Returns the endpoint with the example request body attached.
            return endpoint;
        });

        // Single-tag read, hidden from the OpenAPI document. It sends the same GetTVQsQuery as the
        // multi-tag read with a one-element tag array, then unwraps that tag from the result.
        apiBuilder.MapGet("/datasets/{dataset}/data/{tagname}",
            async (
            string dataset,
            string tagname,
            DateTime? start,
            DateTime? end,
            double? unixStart,
            double? unixEnd,
            string? relativeStart,
            string? relativeEnd,
            ISender sender,
            CancellationToken cancellationToken) =>
        {
            var unencodedDataset = Uri.UnescapeDataString(dataset);
            var unencodedTagName = Uri.UnescapeDataString(tagname);

            // All six period parameters are passed through unchanged. How they are combined and
            // checked, and what an empty period means, is decided by the query handler.
            var result = await sender.Send(new GetTVQsQuery(unencodedDataset, [unencodedTagName], start, end, unixStart, unixEnd, relativeStart, relativeEnd), cancellationToken);

            // Any failure becomes 404 here, whereas the multi-tag route maps it through
            // ToHttpResult.
            if (!result.IsSuccess)
            {
                return Results.NotFound(result.Error);
            }

            var result_value = result.Value;

            // One tag was requested, so the first envelope is the one for that tag.
            var first_tag = result_value.Tags.FirstOrDefault();
            // Flattens the multi-tag result into TVQResponse: the tag info and data from the
            // envelope, plus the query's resolved Start and End.
            var response = new TVQResponse()
            {
                TagInfo = first_tag.TagInfo,
                Start = result_value.Start,
                End = result_value.End,
                Data = first_tag.Data
            };

            // Returns 200 with the flattened single-tag response.
            return Results.Ok(response);
        })
        .RequireHistorianAuth(configuration)
        .Produces<TVQResponse>()
        .WithSummary("Read data for a tag from a dataset")
        .WithDescription($"Specify a query period (i.e. start and end) in one or more formats. " +
                            $"If no period parameters are specified, the latest data point for the tag will be returned.\r\n\r\n" +
                            $"A quick way to test whether you have data, is to use a `relativeStart` of `-1h` (i.e. the previous hour).")
        .WithTags("Data")
        .ExcludeFromDescription();

        // Multi-tag read. The tag names are the repeated tagname query values; the period
        // parameters bind from the query string by name.
        apiBuilder.MapGet("/datasets/{dataset}/data",
            async (
            string dataset,
            [FromQuery] string[] tagname,
            DateTime? start,
            DateTime? end,
            double? unixStart,
            double? unixEnd,
            string? relativeStart,
            string? relativeEnd,
            ISender sender,
            CancellationToken cancellationToken) =>
        {
            // The dataset is unescaped the same way as on every other route.
            var unencodedDataset = Uri.UnescapeDataString(dataset);
            // Each repeated tagname query value is unescaped separately; an empty array is passed
            // on as is.
            var unencodedTagNames = tagname.Select(tag => Uri.UnescapeDataString(tag)).ToArray();

            // Passes the whole unescaped tag array and the six period parameters to one
            // GetTVQsQuery.
            var result = await sender.Send(new GetTVQsQuery(unencodedDataset, unencodedTagNames, start, end, unixStart, unixEnd, relativeStart, relativeEnd), cancellationToken);

            // Failures go through ToHttpResult, so the error decides the status code.
            return result.IsSuccess
                ? Results.Ok(result.Value)
                : result.Error.ToHttpResult();
        })
        .RequireHistorianAuth(configuration)
        .Produces<TVQsResponse>()
        .WithSummary("Read data from one or more tags in a dataset")
        .WithDescription($"Specify a query period (i.e. start and end) in one or more formats. " +
                            $"If no period parameters are specified, the latest data point for the tag will be returned.\r\n\r\n" +
                            $"A quick way to test whether you have data, is to use a `relativeStart` of `-1h` (i.e. the previous hour).")
        .WithTags("Data")
        .WithOpenApi(endpoint =>
        {
            // Parameters are indexed by their order in the handler: dataset 0, tagname 1, start 2,
            // end 3, unixStart 4, unixEnd 5, relativeStart 6, relativeEnd 7. Reordering the
            // handler's parameters attaches these descriptions to the wrong ones.
            endpoint.Parameters[1].Description = "One or more tagnames. Specified as multiple `tagname` query parameters (e.g. ... ?`tagname`=131-TT-001.PV&`tagname`=131-TT-002.PV)";
            // Describes start. Its examples are built from ExampleTimestamps while the document is
            // generated, so they show the server's current time in all three ISO forms.
            endpoint.Parameters[2].Description = $"Date and time specified in standard ISO formats:\r\n" +
                $"- `{ExampleTimestamps.IsoLocal}` Local time\r\n" +
                $"- `{ExampleTimestamps.IsoUtc}` UTC time\r\n" +
                $"- `{ExampleTimestamps.IsoWithOffset}` Local time and offset";
            // Describes end.
            endpoint.Parameters[3].Description = "Same as `start`, defaults to `now`";
            // The example follows the UnixTimestamp layout: whole seconds, a dot, then
            // milliseconds and microseconds as three digits each.
            endpoint.Parameters[4].Description = "Date and time specified in unix time (seconds since January 1st, 1970):\r\n" +
                $"- `{ExampleTimestamps.UnixTimestamp}`";
            // Describes unixEnd.
            endpoint.Parameters[5].Description = "Same as `unixStart`, defaults to `now`";
            // This text only documents the relativeStart syntax; nothing here parses or validates
            // it. The examples in the text show the expected forms, such as "-90m" or "h-2h".
            endpoint.Parameters[6].Description = "Date and time specified as offsets from `now`:\r\n" +
                $"- Optional `clamp` to the beginning of the current interval:\r\n" +
                $"  - `y` year\r\n" +
                $"  - `M` month\r\n" +
                $"  - `w` week (starting on Sunday)\r\n" +
                $"  - `d` day\r\n" +
                $"  - `h` hour\r\n" +
                $"  - `m` minute\r\n" +
                $"- Relative `offset`:\r\n" +
                $"  - Optional `-` to specify before `now` or `clamp`\r\n" +
                $"  - `Count` to specify number of whole intervals\r\n" +
                $"  - `Interval`:\r\n" +
                $"    - `y` year\r\n" +
                $"    - `M` month\r\n" +
                $"    - `d` day\r\n" +
                $"    - `h` hour\r\n" +
                $"    - `m` minute\r\n" +
                $"    - `s` second\r\n" +
                $"\r\nExamples\r\n" +
                $"- `-1h`  1 hour before `now` (1 hour moving window)\r\n" +
                $"- `-90m` 1 hour 30 minutes before `now`\r\n" +
                $"- `-5m`  5 minutes before `now`\r\n" +
                $"- `8h`   8 hours after `now`\r\n" +
                $"- `h`    the beginning of the current hour (if `Now` is 9:34 am, `h` returns 9:00 am)\r\n" +
                $"- `d`    the beginning of the current day\r\n" +
                $"- `d+6h` 6 hours after the beginning of the current day (6:00 am today)\r\n" +
                $"- `h-2h` the beginning of the hour 2 hours ago (if `now` is 4:20 pm, `h-2h` returns 2:00 pm)";
            // Describes relativeEnd.
            endpoint.Parameters[7].Description = "Same as `relativeStart`, defaults to `now`";
            
            // Example response with two tags. Each data array starts with a point before
            // QueryStart: LeadingBoundary for the first tag and DataPoint3 for the second.
            var response = new OpenApiResponse()
            {
                Description = $"Tag, query start time, query end time, and respective data points, including leading boundary data point.",
                Content = new Dictionary<string, OpenApiMediaType>()
                {
                    ["application/json"] = new()
                    {
                        Example = new JsonObject()
                        {
                            ["s"] = ExampleTimestamps.QueryStart,
                            ["e"] = ExampleTimestamps.QueryEnd,
                            ["tl"] = new JsonArray()
                            {
                                new JsonObject()
                                {
                                    // Each tag's metadata sits in its own object. The "t" key
                                    // inside it is separate from the outer "t" key that holds this
                                    // object.
                                    ["t"] = new JsonObject()
                                    {
                                        ["n"] = "131-TT-001.PV",
                                        ["d"] = "Filler 1 Temperature",
                                        ["f"] = "0.00",
                                        ["u"] = new JsonObject { ["1"] = "°F" },
                                        ["fl"] = new JsonObject
                                        {
                                            ["Site"] = "Southlake",
                                            ["Site Code"] = "SL"
                                        },
                                        ["t"] = "System.Double",
                                        ["l"] = new JsonObject()
                                        {
                                            ["t"] = ExampleTimestamps.DataPoint1,
                                            ["v"] = 57.957364,
                                            ["q"] = 192,
                                            ["vs"] = "57.96 °F"
                                        }
                                    },
                                    ["d"] = new JsonArray()
                                    {
                                        new JsonObject()
                                        {
                                            ["t"] = ExampleTimestamps.LeadingBoundary,
                                            ["v"] = 56.788747,
                                            ["q"] = 192
                                        },
                                        new JsonObject()
                                        {
                                            ["t"] = ExampleTimestamps.DataPoint1,
                                            ["v"] = 57.957364,
                                            ["q"] = 192
                                        }
                                    }
                                },
                                new JsonObject()
                                {
                                    ["t"] = new JsonObject()
                                    {
                                        ["n"] = "131-TT-002.PV",
                                        ["d"] = "Filler 2 Temperature",
                                        ["f"] = "0.0",
                                        ["u"] = new JsonObject { ["1"] = "°C" },
                                        ["fl"] = new JsonObject
                                        {
                                            ["Site"] = "Southlake",
                                            ["Site Code"] = "SL"
                                        },
                                        ["t"] = "System.Double",
                                        ["l"] = new JsonObject()
                                        {
                                            ["t"] = ExampleTimestamps.DataPoint2,
                                            ["v"] = 23.1102,
                                            ["q"] = 192,
                                            ["vs"] = "23.1 °C"
                                        }
                                    },
                                    ["d"] = new JsonArray()
                                    {
                                        new JsonObject()
                                        {
                                            ["t"] = ExampleTimestamps.DataPoint3,
                                            ["v"] = 22.3565,
                                            ["q"] = 192
                                        },
                                        new JsonObject()
                                        {
                                            ["t"] = ExampleTimestamps.DataPoint2,
                                            ["v"] = 23.1102,
                                            ["q"] = 192
                                        }
                                    }
                                }
                            }
                        }
                    }
                },
            };

            // Overwrites the generated 200 response with the two-tag example.
            endpoint.Responses["200"] = response;

            // Returns the endpoint with the parameter descriptions and the example response.
            return endpoint;
        });

        // Single-tag write, hidden from the document. On success the handler's WriteResult is
        // returned as the body. Any failure becomes 404.
        apiBuilder.MapPost("/datasets/{dataset}/data/{tagname}", async (string dataset, string tagname, [FromBody] List<TVQ> tvqs, ISender sender, CancellationToken cancellationToken) =>
        {
            var unencodedDataset = Uri.UnescapeDataString(dataset);
            var unencodedTagName = Uri.UnescapeDataString(tagname);
            // The tag name comes from the route and is unescaped; the points come from the body.
            var result = await sender.Send(new AddTVQsCommand(unencodedDataset, unencodedTagName, tvqs), cancellationToken);

            return result.IsSuccess
                ? Results.Ok(result.Value)
                : Results.NotFound(result.Error);
        })
        .RequireHistorianAuth(configuration)
        .Accepts<List<TVQ>>("application/json")
        .Produces<WriteResult>()
        .WithTags("Data")
        .WithSummary("Write data to a tag in a dataset")
        .ExcludeFromDescription();

        // Multi-tag write. The body is a JSON object keyed by tag name, each value a list of
        // points, and each entry becomes its own AddTVQsCommand.
        apiBuilder.MapPost("/datasets/{dataset}/data", async (
            string dataset,
            [FromBody] Dictionary<string, List<TVQ>> data,
            ISender sender,
            CancellationToken cancellationToken) =>
        {
            // Only the dataset is unescaped; the tag names arrive as JSON keys.
            var unencodedDataset = Uri.UnescapeDataString(dataset);

            // Capacity equals the number of tags in the body; keys are stored as sent.
            var results = new Dictionary<string, WriteResult>(data.Count);
            // One running total for accepted points, and one for each drop category in WriteDrops.
            var totalAccepted = 0;
            var totalClockSkew = 0;
            var totalPastPurge = 0;
            var totalPastLateAge = 0;

            // Tags are written one command at a time. On the first failure the endpoint returns
            // 404 with that error, and writes already sent for earlier tags stay as sent.
            foreach (var tagname in data.Keys)
            {
                // The value is read by the same key being iterated, so it always exists.
                var tvqs = data[tagname];

                // Body keys are used as sent, without the unescaping applied to route values.
                var result = await sender.Send(new AddTVQsCommand(unencodedDataset, tagname, tvqs), cancellationToken);

                // A failure stops the loop, so tags after the failing one are never sent.
                if (!result.IsSuccess)
                {
                    // The per-tag results and totals gathered so far are discarded; only the error
                    // is returned.
                    return Results.NotFound(result.Error);
                }

                // Each tag's own WriteResult is kept under its key, so callers can see results per
                // tag as well as the totals.
                results[tagname] = result.Value;
                // Totals add up the per-tag counts; two tags accepting 3 and 5 points report
                // Accepted = 8.
                totalAccepted += result.Value.Accepted;
                // Clock-skew drops add up across tags; drops of 1 and 2 give 3.
                totalClockSkew += result.Value.Dropped.ClockSkew;
                // Past-purge-point drops are summed in the same way.
                totalPastPurge += result.Value.Dropped.PastPurgePoint;
                // Past-late-data-age drops are summed in the same way.
                totalPastLateAge += result.Value.Dropped.PastLateDataAge;
            }

            // An empty body object skips the loop and returns zero totals with an empty Tags map.
            return Results.Ok(new MultiTagWriteResult
            {
                Accepted = totalAccepted,
                Dropped = new WriteDrops
                {
                    ClockSkew = totalClockSkew,
                    PastPurgePoint = totalPastPurge,
                    PastLateDataAge = totalPastLateAge
                },
                Tags = results
            });
        })
        .RequireHistorianAuth(configuration)
        .Accepts<Dictionary<string, List<TVQ>>>("application/json")
        .Produces<MultiTagWriteResult>()
        .WithTags("Data")
        .WithSummary("Write data to one or more tags in a dataset")
        .WithOpenApi(endpoint =>
        {
            // Example body: an object keyed by tag name, each value an array of points.
            endpoint.RequestBody = new OpenApiRequestBody()
            {
                Required = true,
                Content = new Dictionary<string, OpenApiMediaType>()
                {
                    ["application/json"] = new()
                    {
                        Example =  new JsonObject()
                        {
                            ["131-TT-001.PV"] = new JsonArray()
                            {
                                new JsonObject()
                                {
                                    // The first tag's example starts with LeadingBoundary, 6
                                    // seconds before QueryStart, so the write example also shows a
                                    // point older than the documented read window.
                                    ["t"] = ExampleTimestamps.LeadingBoundary,
                                    ["v"] = 56.788747,
                                    ["q"] = 192
                                },
                                new JsonObject()
                                {
                                    ["t"] = ExampleTimestamps.DataPoint1,
                                    ["v"] = 57.957364,
                                    ["q"] = 192
                                },
                            },
                            ["131-TT-002.PV"] = new JsonArray()
                            {
                                new JsonObject()
                                {
                                    // DataPoint4 appears only here, 90 seconds after QueryStart.
                                    ["t"] = ExampleTimestamps.DataPoint4,
                                    ["v"] = 57.123747,
                                    ["q"] = 192
                                },
                                new JsonObject()
                                {
                                    ["t"] = ExampleTimestamps.DataPoint2,
                                    ["v"] = 56.967894,
                                    ["q"] = 192
                                }
                            }
                        }
                    }
                }
            };

            // Returns the endpoint with the example request body attached.
            return endpoint;
        });

        // Data stream. It follows the same steps as the tag stream, but registers with
        // SseSubscriptionType.Data and sends the latest points as its snapshot.
        apiBuilder.MapGet("/datasets/{dataset}/data/stream", async (
            string dataset,
            [FromQuery(Name = "pattern")] string[] patterns,
            HttpContext context,
            ISender sender,
            IWildcardMatcher wildcardMatcher,
            ISseConnectionManager sseManager,
            CancellationToken cancellationToken) =>
        {
            // Unescaped once, then used for the lookup, the registration and the snapshot.
            var unencodedDataset = Uri.UnescapeDataString(dataset);

            // The dataset is looked up before any header is set or any connection is registered.
            var result = await sender.Send(new GetDatasetQuery(unencodedDataset), cancellationToken);

            // An unknown dataset ends the request here.
            if (!result.IsSuccess)
            {
                // 404 with the handler's error; no stream has started.
                return Results.NotFound(result.Error);
            }

            // Checked after the dataset lookup, so an unknown dataset reports 404 before a missing
            // pattern reports 400.
            if (patterns == null || patterns.Length == 0)
            {
                // 400 with a plain text message.
                return Results.BadRequest("At least one pattern is required");
            }

            // Validate all patterns
            foreach (var pattern in patterns)
            {
                // Only wildcard strings are syntax-checked; literal tag names are accepted as
                // given.
                if (wildcardMatcher.IsWildcardPattern(pattern) && !wildcardMatcher.IsValidWildcardPattern(pattern))
                {
                    // The first invalid wildcard ends the request with 400 and names that pattern.
                    return Results.BadRequest($"Invalid wildcard pattern: {pattern}");
                }
            }

            // Setup SSE headers
            context.Response.Headers.Append("Content-Type", "text/event-stream");
            // Set before any body write; headers cannot change after the response starts.
            context.Response.Headers.Append("Cache-Control", "no-cache");
            // The headers are only appended here; the first snapshot write sends them.
            context.Response.Headers.Append("Connection", "keep-alive");

            // Register SSE connection
            var connection = sseManager.Register(unencodedDataset, patterns, SseSubscriptionType.Data, cancellationToken);
            // The logger is resolved under the connection manager's category, as in the tag
            // stream.
            var logger = context.RequestServices.GetRequiredService<ILogger<SseConnectionManager>>();

            // The snapshot is written after registration, so events routed to the connection in
            // the meantime are held in its channel.
            try
            {
                // Send initial TVQs for all matching tags
                await SendInitialTVQs(unencodedDataset, patterns, wildcardMatcher, sender, context, cancellationToken);

                // Stream events until client disconnects or channel completes
                await StreamEvents(connection, context, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // The message records the subscription type, connection id, dataset and joined
                // patterns. Only cancellation is caught; any other exception propagates after the
                // finally block.
                logger.LogDebug("SSE {Type} connection {ConnectionId} disconnected for dataset {Dataset} with patterns: {Patterns}",
                    SseSubscriptionType.Data, connection.ConnectionId, unencodedDataset, string.Join(", ", patterns));
            }
            finally
            {
                // Always runs, whether the stream ended by disconnect, channel completion or write
                // failure.
                sseManager.Unregister(connection.ConnectionId);
            }

            // The body has already been streamed, so an empty result completes the request.
            return Results.Empty;
        })
        .RequireHistorianAuth(configuration)
        .Produces(200, responseType: null, contentType: "text/event-stream")
        .Produces(400)
        .Produces(401)
        .Produces(404)
        .WithSummary("Stream data for a tag, or multiple tags, from a dataset")
        .WithDescription("Subscribe to realtime data updates using wildcard patterns. Supports + (single level) and # (multi-level) wildcards using MQTT subscription rules.")
        .WithTags("Data");

        // Collector status update, hidden from the OpenAPI document. The body binds as
        // CollectorStatusRequest.
        apiBuilder.MapPost("/datasets/{dataset}/status", async (
            string dataset,
            [FromBody] CollectorStatusRequest status,
            ISender sender,
            CancellationToken cancellationToken) =>
        {
            var unencodedDataset = Uri.UnescapeDataString(dataset);
            // Failure of the status update is reported as 404 with the handler's error.
            var result = await sender.Send(new UpdateCollectorStatusCommand(unencodedDataset, status), cancellationToken);
            // Success returns 200 with no body.
            return result.IsSuccess ? Results.Ok() : Results.NotFound(result.Error);
        })
        .RequireHistorianAuth(configuration)
        .Accepts<CollectorStatusRequest>("application/json")
        .ExcludeFromDescription();

        // Returns the root builder, not the /api group, so mappings chained after Map are
        // registered outside /api.
        return builder;
    }

    /// <summary>
    /// Reads the connection's channel until it completes or the request token is cancelled.
    /// Cancellation surfaces as OperationCanceledException, which the calling endpoint catches.
    /// Events are written in the order they were queued.
    /// </summary>
    private static async Task StreamEvents(SseConnection connection, HttpContext context, CancellationToken cancellationToken)
    {
        // ReadAllAsync yields events until the channel's writer completes it, then the loop ends
        // normally. If the token is cancelled, it throws OperationCanceledException, which is left
        // to the caller.
        await foreach (var evt in connection.Channel.Reader.ReadAllAsync(cancellationToken))
        {
            // The try wraps each write on its own, so a single IO failure leads to the heartbeat
            // attempt rather than ending the loop at once.
            try
            {
                // Events of any other type match no case and are skipped without a write.
                switch (evt)
                {
                    // Data events are written as "event: data" frames.
                    case SseDataEvent dataEvt:
                        await WriteSseDataEvent(context, dataEvt, cancellationToken);
                        break;
                    // Tag events are written as "event: tag" frames.
                    case SseTagEvent tagEvt:
                        await WriteSseTagEvent(context, tagEvt, cancellationToken);
                        break;
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                // Write failed: retry after WriteRetryDelay with a heartbeat comment.
                try
                {
                    // The delay observes the request token, so a client that disconnects during
                    // the wait ends the stream promptly. The event whose write failed is not
                    // queued again; only the heartbeat is attempted.
                    await Task.Delay(WriteRetryDelay, cancellationToken);
                    // A line starting with ':' is an SSE comment, which clients ignore. It checks
                    // whether the connection can still take a write without delivering an event.
                    await context.Response.WriteAsync($": heartbeat\n\n", cancellationToken);
                    // Flushing pushes the heartbeat out at once. If that fails, the catch ends the
                    // stream; if it succeeds, the loop goes on to the next queued event.
                    await context.Response.Body.FlushAsync(cancellationToken);
                }
                catch
                {
                    // Any failure of the delay, heartbeat or flush ends the loop without
                    // rethrowing, including cancellation. The method then returns normally and the
                    // endpoint's finally still unregisters the connection.
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Sends the latest point of each matching tag as a data event, before live events are
    /// streamed. Wildcard patterns are expanded into tag names, the names are merged into one set,
    /// and the set is queried in batches through GetTVQsQuery.
    /// </summary>
    private static async Task SendInitialTVQs(string dataset, string[] patterns, IWildcardMatcher wildcardMatcher, ISender sender, HttpContext context, CancellationToken cancellationToken)
    {
        // Case-insensitive, so a tag named literally and also matched by a wildcard, or given as
        // "abc" and "ABC", is queried and sent only once.
        var tagnames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Expand wildcard patterns
        foreach (var pattern in patterns)
        {
            // IsWildcardPattern decides whether a pattern is expanded or used as a literal name,
            // matching the check the endpoint used for validation.
            if (wildcardMatcher.IsWildcardPattern(pattern))
            {
                // No cancellation token is passed to the matcher, so a disconnect does not cancel
                // this lookup.
                var matching = await wildcardMatcher.GetMatchingTagsAsync(dataset, pattern);
                foreach (var tag in matching)
                {
                    // HashSet.Add ignores a name already present, so overlapping patterns add each
                    // tag once.
                    tagnames.Add(tag);
                }
            }
            else
            {
                // Literal names are added as given and are not checked against the dataset here.
                tagnames.Add(pattern);
            }
        }

        // Query in batches
        foreach (var batch in tagnames.Chunk(100))
        {
            // No period is passed. The data endpoint's description states that a query without a
            // period returns the latest point.
            var query = new GetTVQsQuery(dataset, batch.ToArray());
            // Chunk(100) limits each query to 100 names; 250 names become batches of 100, 100 and
            // 50.
            var result = await sender.Send(query, cancellationToken);

            // A failed batch is skipped without an event or error, and the remaining batches are
            // still sent.
            if (result.IsSuccess)
            {
                // Only envelopes returned by the query are visited. A literal name that matches no
                // tag produces no event unless the query returns an envelope for it.
                foreach (var tagEnvelope in result.Value.Tags)
                {
                    // Tags with no data produce no initial event.
                    if (tagEnvelope.Data.Count > 0)
                    {
                        // Takes the final point of the returned data, which is the newest when the
                        // data is in time order as in the response example.
                        var latestTVQ = tagEnvelope.Data.Last();
                        // The event is named with TagInfo.Name from the result, not the spelling
                        // the client requested.
                        var evt = new SseDataEvent(tagEnvelope.TagInfo.Name, latestTVQ);
                        // Written straight to the response rather than through the channel, so it
                        // goes out before any queued live event.
                        await WriteSseDataEvent(context, evt, cancellationToken);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sends one tag event for each tag that matches the patterns, before live events are streamed.
    /// The pattern expansion is the same as in SendInitialTVQs, but the tag information comes from
    /// GetTagsQuery.
    /// </summary>
    private static async Task SendInitialTagInfos(string dataset, string[] patterns, IWildcardMatcher wildcardMatcher, ISender sender, HttpContext context, CancellationToken cancellationToken)
    {
        // Same expansion and case-insensitive de-duplication as SendInitialTVQs.
        var tagnames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Expand wildcard patterns
        foreach (var pattern in patterns)
        {
            if (wildcardMatcher.IsWildcardPattern(pattern))
            {
                // As in SendInitialTVQs, the matcher is called without the request token.
                var matching = await wildcardMatcher.GetMatchingTagsAsync(dataset, pattern);
                foreach (var tag in matching)
                {
                    tagnames.Add(tag);
                }
            }
            else
            {
                // A literal name is kept, but it produces an event only if the tag list contains
                // it.
                tagnames.Add(pattern);
            }
        }

        // Get tag information for all matching tags
        foreach (var batch in tagnames.Chunk(100))
        {
            // The query takes only the dataset, so each batch fetches the full tag list, and
            // filtering to the batch happens below.
            var query = new GetTagsQuery(dataset);
            // With 250 requested names, the same dataset-wide query runs three times, once per
            // batch.
            var tagsResult = await sender.Send(query, cancellationToken);

            // A failed query skips this batch without writing anything.
            if (tagsResult.IsSuccess)
            {
                // Matching is case-insensitive, consistent with the de-duplication above.
                var requestedTags = new HashSet<string>(batch, StringComparer.OrdinalIgnoreCase);

                // The result is a set of groups whose values are tag lists. Every group is
                // searched for the requested names.
                foreach (var group in tagsResult.Value)
                {
                    // Each group's value is a list of tags, and each tag is tested against the
                    // batch.
                    foreach (var tag in group.Value)
                    {
                        // A tag listed in more than one group is written once for each group it
                        // appears in.
                        if (requestedTags.Contains(tag.Name))
                        {
                            // Snapshot entries are sent as Created and stamped with the current
                            // UTC time, not with any time stored on the tag.
                            var tagChangedResponse = new TagChangedResponse
                            {
                                Dataset = dataset,
                                Tagname = tag.Name,
                                TagInfo = tag,
                                Type = NotificationType.Created,
                                Timestamp = DateTime.UtcNow
                            };

                            // The event is keyed by the stored tag name.
                            var evt = new SseTagEvent(tag.Name, tagChangedResponse);
                            // Written directly to the response, ahead of anything waiting in the
                            // channel.
                            await WriteSseTagEvent(context, evt, cancellationToken);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Writes one data event as a single SSE frame and flushes it. The snapshot and StreamEvents
    /// both use this method, so both paths send identical frames.
    /// </summary>
    private static async Task WriteSseDataEvent(HttpContext context, SseDataEvent evt, CancellationToken cancellationToken)
    {
        // The app's configured HTTP JSON options are used, so property naming in SSE payloads
        // matches the REST responses.
        var options = context.RequestServices.GetRequiredService<IOptions<JsonOptions>>().Value.SerializerOptions;
        // The anonymous object's property names go through the configured naming policy; under
        // camelCase, Tagname is written as "tagname".
        var json = JsonSerializer.Serialize(new
        {
            Tagname = evt.Tagname,
            Timestamp = evt.Tvq.Timestamp,
            Value = evt.Tvq.Value,
            Quality = evt.Tvq.Quality
        }, options);

        // SSE framing is an "event:" line, a "data:" line and a blank line that ends the event.
        // The JSON must stay on one line, so SerializerOptions must not enable indentation; a
        // newline inside it would split the payload.
        await context.Response.WriteAsync("event: data\n", cancellationToken);
        // The double newline ends the event, so the client dispatches it.
        await context.Response.WriteAsync($"data: {json}\n\n", cancellationToken);
        // Flushing after every event sends it to the client at once instead of leaving it in the
        // response buffer.
        await context.Response.Body.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// Writes one tag-change event in the same framing as the data events, under the event name
    /// "tag".
    /// </summary>
    private static async Task WriteSseTagEvent(HttpContext context, SseTagEvent evt, CancellationToken cancellationToken)
    {
        // Uses the same serializer options as the data events, so both event kinds share one
        // naming policy.
        var options = context.RequestServices.GetRequiredService<IOptions<JsonOptions>>().Value.SerializerOptions;
        // Type is sent as the enum name rather than its number. Timestamp is taken from the change
        // notification.
        var json = JsonSerializer.Serialize(new
        {
            Tagname = evt.Tagname,
            Type = evt.TagChanged.Type.ToString(),
            TagInfo = evt.TagChanged.TagInfo,
            Timestamp = evt.TagChanged.Timestamp
        }, options);

        // Separate event names let an EventSource client attach different listeners for "tag" and
        // "data".
        await context.Response.WriteAsync("event: tag\n", cancellationToken);
        // The JSON stays on one line for the same reason as in the data events.
        await context.Response.WriteAsync($"data: {json}\n\n", cancellationToken);
        // Flushing after every event makes each tag change reach the client as soon as it is
        // written.
        await context.Response.Body.FlushAsync(cancellationToken);
    }
}
