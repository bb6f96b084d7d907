/*
 * Unit checks on configuration code: how versions order, the fold that moves a legacy IdP auth
 * block under Pulse, and the display conditions a settings schema gains from its annotations.
 */
using System.Text.Json.Nodes;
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
        // Compared as text, "1.9.3" would sort after "1.10.0" because '9' follows '1'; compared
        // part by part as numbers, minor 10 ranks above minor 9.
        Assert.True(SemVer.Parse("1.10.0") > SemVer.Parse("1.9.3"));
        Assert.True(SemVer.Parse("2.0.0") > SemVer.Parse("1.99.99"));
        Assert.False(SemVer.TryParse("1.x.0", out _));
    }

    [Fact]
    public void The_Pulse_fold_keeps_client_credentials_held_under_the_legacy_IdP_block()
    {
        var root = (JsonObject)JsonNode.Parse(
            """{"Auth":{"IdP":{"Host":"pulse.local","Port":4542,"UseTls":true,"Enabled":true,"ClientId":"atlas","ClientSecret":"s3cret"}}}""")!;

        // Fold edits the parsed tree in place: host settings land on Pulse, credentials and
        // Enabled land on Pulse.Auth, and the old Auth root is removed.
        AuthUnderPulse.Fold(root);

        var auth = root["Pulse"]!["Auth"]!;
        Assert.Equal(("atlas", "s3cret", true), (auth["ClientId"]!.GetValue<string>(), auth["ClientSecret"]!.GetValue<string>(), auth["Enabled"]!.GetValue<bool>()));
        Assert.Equal("pulse.local", root["Pulse"]!["Host"]!.GetValue<string>());
        Assert.Null(root["Auth"]);
    }

    [Fact]
    public void A_settings_schema_carries_the_conditions_its_annotations_declare()
    {
        var schema = SchemaGenerator.Generate<ConnectionAuthSettings>();

        // Field ids are matched without regard to case, so the test holds whatever casing the
        // generator gives them.
        var clientId = Assert.Single(schema.Fields, f => f.Id.Equals("ClientId", StringComparison.OrdinalIgnoreCase));
        var condition = Assert.Single(clientId.DisplayConditions!);
        Assert.Equal("Mode", condition.SourceProperty, ignoreCase: true);
        Assert.Equal(Condition.EqualTo, condition.Operator);
        Assert.Contains("\"displayConditions\"", SchemaJsonSerializer.Serialize(schema));
    }
}
