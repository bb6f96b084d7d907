/*
 * Reports migration metadata for this source library: its type name is the name of the assembly
 * that defines HistorianSourceDetails, config and trend versions both come from the plugin
 * release, and no legacy types or schema steps are declared.
 */
using System.Text.Json;

using Selravo.Core.Configuration.Abstractions;
using Selravo.Core.Configuration.Migration;
using Selravo.Explorer.Source.Abstractions.Interfaces;

namespace Selravo.Explorer.Source.Historian;

public sealed class HistorianMigrations : ISourceLibraryMigrations
{
    public string CurrentType => typeof(HistorianSourceDetails).Assembly.GetName().Name!;

    public IReadOnlyList<LegacyType> LegacyTypes => [];

    public SemVer CurrentConfigVersion => PluginRelease.Of<HistorianMigrations>();

    public IReadOnlyList<IPluginSchemaStep> ConfigSteps => [];

    public SemVer CurrentTrendVersion => PluginRelease.Of<HistorianMigrations>();

    public IReadOnlyList<IPluginSchemaStep> TrendSteps => [];
}
