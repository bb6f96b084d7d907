/*
 * Describes a source library's migration data: current and legacy type names, plus separate
 * versions and upgrade-step lists for config and trend schemas.
 */
using Selravo.Core.Configuration.Abstractions;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Explorer.Source.Abstractions.Interfaces;

public interface ISourceLibraryMigrations
{
  string CurrentType { get; }
  IReadOnlyList<LegacyType> LegacyTypes { get; }
  SemVer CurrentConfigVersion { get; }
  IReadOnlyList<IPluginSchemaStep> ConfigSteps { get; }
  SemVer CurrentTrendVersion { get; }
  IReadOnlyList<IPluginSchemaStep> TrendSteps { get; }
}
