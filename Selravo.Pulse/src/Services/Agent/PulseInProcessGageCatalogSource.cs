using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Core.Agent.Providers;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Application.Gage;
using Selravo.Pulse.Shared.Gage;

namespace Selravo.Pulse.Services.Agent;

/// <summary>
/// The composition-root implementation of <see cref="IGageCatalogSource"/>: it opens a DI scope per
/// pull, resolves <see cref="ISender"/> inside it (keeping <c>Pulse.Application</c> off the
/// <c>Core.Agent</c> referencing side), and maps the <see cref="GetGageModelsQuery"/> result into the
/// agent-owned <see cref="GageModelCatalog"/>.
/// <para>
/// Because it calls the query directly, there is no second serialization and no URL assumption.
/// </para>
/// </summary>
public sealed class PulseInProcessGageCatalogSource : IGageCatalogSource
{
    private readonly IServiceScopeFactory _scopeFactory;

    public PulseInProcessGageCatalogSource(IServiceScopeFactory scopeFactory) => _scopeFactory = scopeFactory;

    public string Description => "Pulse's own catalog (in-process GetGageModelsQuery)";

    public async Task<GageModelCatalog> FetchAsync(CancellationToken ct)
    {
        // A fresh scope per pull keeps scoped MediatR handlers and their dependencies from
        // outliving a single fetch.
        using var scope = _scopeFactory.CreateScope();
        var mediator = scope.ServiceProvider.GetRequiredService<ISender>();

        var result = await mediator.Send(new GetGageModelsQuery(), ct);
        // A failed query becomes an exception, so callers never receive a partial or empty
        // catalogue in place of an error.
        if (result.IsFailure) throw new InvalidOperationException($"GetGageModelsQuery failed: {result.Error.Message}");

        return ToCatalog(result.Value);
    }

    internal static GageModelCatalog ToCatalog(GageModelCatalogDto dto)
    {
        var models = dto.Models.Select(m => new GageCatalogModel(m.Handle, m.DisplayName, (Selravo.Core.Agent.Providers.GageWire)m.Wire)).ToList();
        // A missing license in the DTO maps to a null license rather than a default one.
        var license = dto.PulseLicense is { } l ? new GagePulseLicense((Selravo.Core.Agent.Providers.GagePulseLicenseState)l.State, l.GraceEndsAtUtc, l.GageEntitled) : null;
        return new GageModelCatalog(models, dto.Default, license);
    }
}
