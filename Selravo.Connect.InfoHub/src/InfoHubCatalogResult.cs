using System;
using System.Collections.Generic;
using System.Linq;

namespace Selravo.Connect.InfoHub;

/// <summary>
/// Everything the grower learns from one sweep of the InfoHub catalog: which binding paths it
/// can serve, the per-tag and per-node bindings to emit, and the templates production tags are
/// synthesized from. One catalog pass builds it all.
/// </summary>
/// <param name="BindingPaths">Every standard wire binding path the instance serves; membership is what matters.</param>
/// <param name="Resolutions">Resolutions keyed by reference name (case-sensitive ordinal), for configured tags and periods.</param>
/// <param name="Templates">Syntactic templates that synthesize in-scope data-point bindings with no per-tag catalog resolution.</param>
/// <param name="WireTemplates">The standard wire paths that templates synthesize from.</param>
/// <param name="RootResolutions">Resolutions keyed by entity kind and id.</param>
/// <param name="PeriodTemplates">The templates period nodes are synthesized from.</param>
internal sealed record InfoHubCatalogResult(
    HashSet<string> BindingPaths,
    Dictionary<string, InfoHubCatalogResolution> Resolutions,
    List<InfoHubTagTemplate> Templates,
    List<string> WireTemplates,
    Dictionary<(Client.InfoHubEntityKind Kind, int Id), InfoHubCatalogResolution> RootResolutions,
    List<InfoHubPeriodTemplate> PeriodTemplates)
{
    /// <summary>An empty result — used where a catalog is needed but none exists.</summary>
    public static InfoHubCatalogResult Empty() => new(
        new HashSet<string>(StringComparer.Ordinal),
        new Dictionary<string, InfoHubCatalogResolution>(StringComparer.Ordinal),
        new List<InfoHubTagTemplate>(),
        new List<string>(),
        new Dictionary<(Client.InfoHubEntityKind, int), InfoHubCatalogResolution>(),
        new List<InfoHubPeriodTemplate>());
}

/// <summary>
/// One resolved reference — a configured tag or a period — with the tag attributes, measures
/// and event schemes the resolution exposes.
/// </summary>
/// <param name="ReferenceName">The config token the lookup resolved from (a tag-param name or a period-param name).</param>
/// <param name="Kind">The looked-up entity kind.</param>
/// <param name="Id">The entity id every wire path rides on.</param>
/// <param name="Tags">The tag-node attribute descriptors.</param>
/// <param name="Measures">The measure attribute descriptors.</param>
/// <param name="EventSchemes">The configured event schemes of the referenced node.</param>
internal sealed record InfoHubCatalogResolution(
    string ReferenceName,
    Client.InfoHubEntityKind Kind,
    int Id,
    IReadOnlyList<Client.InfoHubMeasure> Tags,
    IReadOnlyList<Client.InfoHubMeasure> Measures,
    IReadOnlyList<Client.InfoHubEventScheme> EventSchemes)
{
    /// <summary>The ids of the event schemes, in the order of <see cref="EventSchemes"/>.</summary>
    public IReadOnlyList<int> EventSchemeIds => EventSchemes.Select(s => s.Id).ToArray();
}
