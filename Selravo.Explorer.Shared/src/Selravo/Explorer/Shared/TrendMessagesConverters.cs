/*
 * Converts several trend enums to and from JSON strings with lowercased member names. Each
 * converter handles one enum by subclassing JsonStringEnumConverter and passing the one shared
 * LowerCaseNamingPolicy, so all of them format names alike.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selravo.Explorer.Shared;

internal sealed class LowerCaseNamingPolicy : JsonNamingPolicy
{
    public static readonly LowerCaseNamingPolicy Instance = new();

    /// <summary>
    /// Lowercases the whole name with invariant culture, so a member named TimeSeries is written as
    /// timeseries, with no separator added and no culture-specific letter mapping.
    /// </summary>
    public override string ConvertName(string name) => name.ToLowerInvariant();
}

internal sealed class TrendModeConverter : JsonStringEnumConverter<TrendMode>
{
    /// <summary>
    /// Only the naming policy is set, so integer values are still accepted because
    /// allowIntegerValues keeps its default.
    /// </summary>
    public TrendModeConverter()
        : base(namingPolicy: LowerCaseNamingPolicy.Instance) { }
}

internal sealed class TrendLayoutConverter : JsonStringEnumConverter<TrendLayout>
{
    public TrendLayoutConverter()
        : base(namingPolicy: LowerCaseNamingPolicy.Instance) { }
}

internal sealed class TrendViewConverter : JsonStringEnumConverter<TrendView>
{
    public TrendViewConverter()
        : base(namingPolicy: LowerCaseNamingPolicy.Instance) { }
}

internal sealed class TrendScaleConverter : JsonStringEnumConverter<TrendScale>
{
    public TrendScaleConverter()
        : base(namingPolicy: LowerCaseNamingPolicy.Instance) { }
}

internal sealed class TrendTimeUnitConverter : JsonStringEnumConverter<TrendTimeUnit>
{
    public TrendTimeUnitConverter()
        : base(namingPolicy: LowerCaseNamingPolicy.Instance) { }
}

internal sealed class TrendItemTypeConverter : JsonStringEnumConverter<TrendItemType>
{
    public TrendItemTypeConverter()
        : base(namingPolicy: LowerCaseNamingPolicy.Instance) { }
}
