/*
 * Lets chosen endpoints have text/event-stream responses compressed, while every other endpoint
 * keeps the standard response compression rules. WithEventStreamCompression adds a shared marker
 * to an endpoint's metadata. EventStreamCompressionProvider takes the place of the global
 * IResponseCompressionProvider and holds two stock providers. One is built from the configured
 * options and the other from a copy that also lists text/event-stream. Per response, it picks
 * between them by looking for the marker. Choosing the encoder and checking Accept-Encoding always
 * go through the default provider, so only the should-compress decision differs.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace Selravo.Core.API.Compression;

/// <summary>
/// Opt-in marker for response compression: an endpoint tagged with it also gets
/// <c>text/event-stream</c> responses compressed; all others behave exactly as
/// <c>AddResponseCompression()</c> configures them.
/// </summary>
public sealed class EventStreamCompressionMetadata
{
    /// <summary>
    /// With a private constructor, Instance is the only value; the provider looks the marker up by
    /// type, so one shared object is enough.
    /// </summary>
    private EventStreamCompressionMetadata() { }

    public static EventStreamCompressionMetadata Instance { get; } = new();
}

public static class EventStreamCompressionExtensions
{
    public static TBuilder WithEventStreamCompression<TBuilder>(this TBuilder builder)
        where TBuilder : IEndpointConventionBuilder
    {
        builder.WithMetadata(EventStreamCompressionMetadata.Instance);
        return builder;
    }
}

public sealed class EventStreamCompressionProvider(
    IServiceProvider services,
    IOptions<ResponseCompressionOptions> options
) : IResponseCompressionProvider
{
    private const string EventStream = "text/event-stream";

    private readonly ResponseCompressionProvider _default =
        new(services, options);

    // The configured options with text/event-stream added to the MIME types.
    private readonly ResponseCompressionProvider _withEventStream =
        CreateWithEventStream(services, options.Value);

    /// <summary>
    /// Builds a fresh options object instead of changing the configured one, so the default
    /// provider's MIME list stays as configured.
    /// </summary>
    private static ResponseCompressionProvider CreateWithEventStream(
        IServiceProvider services, ResponseCompressionOptions configured)
    {
        var withEventStream = new ResponseCompressionOptions { EnableForHttps = configured.EnableForHttps };
        foreach (var mimeType in configured.MimeTypes)
            withEventStream.MimeTypes = withEventStream.MimeTypes.Append(mimeType);
        withEventStream.MimeTypes = withEventStream.MimeTypes.Append(EventStream);
        withEventStream.ExcludedMimeTypes = configured.ExcludedMimeTypes;
        // The same compression providers are copied so that both wrapped providers can choose from
        // identical encoders.
        foreach (var provider in configured.Providers)
            withEventStream.Providers.Add(provider);

        return new ResponseCompressionProvider(services, Options.Create(withEventStream));
    }

    /// <summary>
    /// Both wrapped providers hold the same encoders, so the default one picks the encoder for
    /// tagged endpoints too.
    /// </summary>
    public ICompressionProvider? GetCompressionProvider(HttpContext context) =>
        _default.GetCompressionProvider(context);

    public bool CheckRequestAcceptsCompression(HttpContext context) =>
        _default.CheckRequestAcceptsCompression(context);

    /// <summary>
    /// The marker is read on the endpoint routing selected for this request; with no endpoint, the
    /// default rules apply.
    /// </summary>
    public bool ShouldCompressResponse(HttpContext context)
    {
        // tagged endpoints decide on text/event-stream
        if (context.GetEndpoint()?.Metadata.GetMetadata<EventStreamCompressionMetadata>() != null)
            return _withEventStream.ShouldCompressResponse(context);

        // everything else: exactly AddResponseCompression() defaults
        return _default.ShouldCompressResponse(context);
    }
}


public static class ResponseCompressionExtensions
{
    /// <summary>
    /// Sets gzip as the only provider at Optimal level, with compression allowed over HTTPS, then
    /// swaps in the marker-aware provider.
    /// </summary>
    public static IServiceCollection AddSelravoResponseCompression(
        this IServiceCollection services)
    {
        services.AddResponseCompression(options =>
        {
            options.EnableForHttps = true;
            options.Providers.Add<GzipCompressionProvider>();
        });

        services.Configure<GzipCompressionProviderOptions>(options =>
        {
            options.Level = System.IO.Compression.CompressionLevel.Optimal;
        });

        // wrap the global provider; untagged endpoints are unaffected
        services.Replace(ServiceDescriptor.Singleton<IResponseCompressionProvider, EventStreamCompressionProvider>());

        return services;
    }
}
