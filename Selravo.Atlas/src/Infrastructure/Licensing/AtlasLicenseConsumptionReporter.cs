/*
 * Measures Atlas's ontology counts, turns them into a name-to-value consumption vector, pushes the
 * instance-level part of that vector to a usage tracker, then sends one licence telemetry message.
 * Report builds the vector once and hands the same dictionary to both the tracker and the message,
 * so both carry identical values. The tracker, licence cache and licence defaults are all looked
 * up from an optional service provider on each call; without a provider the tracker step is
 * skipped and the telemetry mapper receives null for the metrics and defaults.
 */
using Microsoft.Extensions.DependencyInjection;
using Selravo.Atlas;
using Selravo.Core.Licensing;
using Selravo.Core.Metrics;
using Selravo.Portal.Shared.Licenses;
using Selravo.Portal.Shared.Messages;
using Selravo.Portal.Shared.Metrics;

namespace Selravo.Atlas.Infrastructure.Licensing;

/// <summary>
/// Measures Atlas's current consumption vector and sends a licence telemetry diagnostics message over
/// <see cref="AtlasDiagnosticsSender"/>.
/// </summary>
public sealed class AtlasLicenseConsumptionReporter : IAtlasLicenseConsumptionReporter
{
    /// <summary>
    /// Used both as the message's Component field and as the component key passed to
    /// BuildConsumption, so the two stay in step.
    /// </summary>
    private const string Component = "Atlas";

    private readonly AtlasInstance _instance;
    private readonly AtlasOntologyCounts _ontologyCounts;
    private readonly AtlasDiagnosticsSender _sender;
    /// <summary>
    /// Optional; when null, PublishToTracker returns at once and BuildConsumption gets null metrics
    /// and null defaults.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;

    public AtlasLicenseConsumptionReporter(AtlasInstance instance, AtlasOntologyCounts ontologyCounts,
        AtlasDiagnosticsSender sender, IServiceProvider? serviceProvider = null)
    {
        _instance = instance;
        _ontologyCounts = ontologyCounts;
        _sender = sender;
        _serviceProvider = serviceProvider;
    }

    /// <summary>Measures the vector and reports it, using the standard measured values.</summary>
    public async Task ReportNowAsync(CancellationToken ct = default) =>
        Report(await _ontologyCounts.MeasureAsync(ct));

    /// <summary>
    /// Builds the already-measured consumption vector and emits the telemetry message. When
    /// <paramref name="seed"/> is <c>true</c> the values are also seeded into the component tracker via
    /// <see cref="IUsageTracker.Seed"/>; a <see langword="false"/> seed reconciles via
    /// <see cref="IUsageTracker.Reconcile"/>.
    /// </summary>
    public void Report(AtlasOntologyCountsSnapshot counts, bool seed = false)
    {
        // The vector is built once here so the tracker update and the telemetry payload cannot
        // disagree.
        var measured = MeasuredConsumption(counts);
        // Runs before the message is built; an exception from the tracker propagates and no
        // message is sent.
        PublishToTracker(measured, seed);

        // Instance takes the serial as it is, while SN falls back to an empty string when the
        // serial is null.
        var message = new MessagePayloadDto
        {
            Timestamp = DateTime.UtcNow,
            Product = "Selravo",
            Component = Component,
            Instance = _instance.Serial,
            Version = AtlasVersion.AssemblyBuild,
            Message = "License Telemetry",
            Properties = new Dictionary<string, object>
            {
                ["SN"] = _instance.Serial ?? "",
                ["Consumption"] = LicenseTelemetryMapper.BuildConsumption(
                    _serviceProvider?.GetService<ILicenseCache>()?.Effective?.Metrics, Component, measured,
                    _serviceProvider?.GetService<LicenseDefaults>())
            }
        };
        _sender.Send(message);
    }

    /// <summary>The Atlas consumption vector reported under <c>component.Atlas.usage.*</c>.</summary>
    internal static Dictionary<string, double> MeasuredConsumption(AtlasOntologyCountsSnapshot counts) => new(StringComparer.Ordinal)
    {
        ["EntityTypes"] = counts.EntityTypeCount,
        ["RelationshipTypes"] = counts.RelationshipTypeCount,
        ["PropertyTypes"] = counts.PropertyCount,
        ["Entities"] = counts.InstanceCount,
        ["Relationships"] = counts.EdgeCount,
        ["InstanceProperties"] = counts.PropertyInstanceCount,
        ["Domains"] = counts.DomainCount,
        ["Libraries"] = counts.LibraryCount,
        ["AuthoredEntityTypes"] = counts.AuthoredEntityTypeCount,
        ["AuthoredRelationshipTypes"] = counts.RelationshipTypeCount,
        ["AuthoredPropertyTypes"] = counts.PropertyCount,
        ["Branches"] = counts.BranchCount,
        ["Commits"] = counts.CommitCount,
        ["Connectors"] = counts.ConnectorCount,
        ["Worlds"] = counts.WorldCount,
        ["Properties"] = counts.PropertyCount
    };

    private void PublishToTracker(IReadOnlyDictionary<string, double> measured, bool seed)
    {
        // Resolved on every call rather than held in a field, so no tracker is kept between
        // reports.
        var tracker = _serviceProvider?.GetService<IUsageTracker>();
        if (tracker == null) return;
        // Only names in AtlasUsageMetrics.All reach the tracker; vector keys outside that list go
        // to telemetry only.
        foreach (var metric in AtlasUsageMetrics.All)
        {
            // A listed metric with no entry in the vector is skipped instead of being sent as
            // zero.
            if (!measured.TryGetValue(metric, out var value)) continue;
            if (seed) tracker.Seed(metric, value);
            else tracker.Reconcile(metric, value);
        }
    }
}
