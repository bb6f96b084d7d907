/*
 * Registers the PostgreSQL-wire server: PgWireOptions is bound from the "PGWire" configuration
 * section and PgWireServer runs as a hosted service of the host.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Selravo.Historian.PGWire;

namespace Selravo.Historian;

public static class PgWireExtensions
{
    public static IHostApplicationBuilder AddPgWireServer(this IHostApplicationBuilder builder)
    {
        builder.Services.Configure<PgWireOptions>(builder.Configuration.GetSection("PGWire"));
        builder.Services.AddHostedService<PgWireServer>();
        return builder;
    }
}
