using Selravo.Core.Configuration.Migration;
using Selravo.Core.Configuration.Sections;
using Selravo.Core.UI.Enums;
using Selravo.Core.UI.Schema;

namespace Selravo.Core.Tests;

public sealed class ConfigurationTests
{
    [Fact]
    public void Versions_order_by_number_not_by_text_and_malformed_ones_do_not_parse()
    {
        Assert.True(SemVer.Parse("1.10.0") > SemVer.Parse("1.9.3"));
        Assert.True(SemVer.Parse("2.0.0") > SemVer.Parse("1.99.99"));
        Assert.False(SemVer.TryParse("1.x.0", out _));
    }

    [Fact]
    public void A_settings_schema_carries_the_conditions_its_annotations_declare()
    {
        var schema = SchemaGenerator.Generate<ConnectionAuthSettings>();

        var clientId = Assert.Single(schema.Fields, f => f.Id.Equals("ClientId", StringComparison.OrdinalIgnoreCase));
        var condition = Assert.Single(clientId.DisplayConditions!);
        Assert.Equal("Mode", condition.SourceProperty, ignoreCase: true);
        Assert.Equal(Condition.EqualTo, condition.Operator);
        Assert.Contains("\"displayConditions\"", SchemaJsonSerializer.Serialize(schema));
    }
}
