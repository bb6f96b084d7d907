using Opc.Ua;
using Selravo.Collector.OPCUA;
using Selravo.Connect.OPCFoundation.OpcUa;

namespace Selravo.OpcUa.Tests;

public sealed class RuleTests
{
    [Fact]
    public void Topics_match_browse_paths_by_level_with_single_and_multi_level_wildcards()
    {
        List<string> temp = ["Plant", "Line1", "Temp"];
        // "+" stands for exactly one level, so four levels do not match "Plant.+.Temp".
        Assert.True(OpcUaTopicMatcher.MatchesTopicSegments("Plant.+.Temp", temp));
        Assert.False(OpcUaTopicMatcher.MatchesTopicSegments("Plant.+.Temp", ["Plant", "Line1", "Cell", "Temp"]));
        // "Plant.+" has two levels against three and so does not match.
        Assert.False(OpcUaTopicMatcher.MatchesTopicSegments("Plant.+", temp));
        // Matching is case-sensitive.
        Assert.False(OpcUaTopicMatcher.MatchesTopicSegments("plant.+.temp", temp));
        Assert.True(OpcUaTopicMatcher.MatchesTopicSegments("Plant.#", temp));
        // "#" also matches zero further levels.
        Assert.True(OpcUaTopicMatcher.MatchesTopicSegments("Plant.Line1.Temp.#", temp));

        // A display name holding a dot is one level, matched by joining the topic's parts.
        Assert.True(OpcUaTopicMatcher.MatchesTopicSegments("Plant.+.Decibels.Raw", ["Plant", "Line2", "Decibels.Raw"]));
        // Only the joined levels may form the dotted name; extra levels still fail the match.
        Assert.False(OpcUaTopicMatcher.MatchesTopicSegments("Plant.+.Decibels.Raw", ["Plant", "Line2", "Decibels", "Raw", "X"]));

        // The literal head of a topic anchors the browse; a wildcard at the top leaves none.
        Assert.Equal(["Plant", "Line1"], OpcUaTopicMatcher.ParseBasePath("Plant.Line1.+.Temp")!);
        Assert.Equal(["Plant", "Line1", "Temp"], OpcUaTopicMatcher.ParseBasePath("Plant.Line1.Temp")!);
        Assert.Null(OpcUaTopicMatcher.ParseBasePath("#"));
        Assert.Null(OpcUaTopicMatcher.ParseBasePath("+.Temp"));

        // Tag names lose their ignore parts; the topic definition names the levels ("_" skips one).
        Assert.Equal("Plant.Temp", OpcUaTopicMatcher.ApplyIgnoreParts("DeviceSet.PLC1.Plant.Temp", ["DeviceSet.PLC1.", ""]));
        // "_" consumes a level without naming it. "extra" has no level left and is not included.
        Assert.Equal(new Dictionary<string, string> { ["site"] = "Plant", ["tag"] = "Temp" },
            OpcUaTopicMatcher.BuildTopicSegmentDictionary(temp, "site._.tag.extra"));
    }

    [Fact]
    public void Quality_is_the_classic_OPC_byte_of_the_status_code_else_of_its_severity()
    {
        Assert.Equal(192, OpcUaQuality.MapToOpcByte(StatusCodes.Good));
        Assert.Equal(216, OpcUaQuality.MapToOpcByte(StatusCodes.GoodLocalOverride));
        // The low 16 bits (0x0123 here) do not change the mapped byte.
        Assert.Equal(88, OpcUaQuality.MapToOpcByte(StatusCodes.UncertainSubNormal | 0x0123));
        Assert.Equal(12, OpcUaQuality.MapToOpcByte(StatusCodes.BadDeviceFailure));
        Assert.Equal(32, OpcUaQuality.MapToOpcByte(StatusCodes.BadWaitingForInitialData));

        // Codes without an entry fall back by severity.
        Assert.Equal(192, OpcUaQuality.MapToOpcByte(0x00A20000));
        Assert.Equal(64, OpcUaQuality.MapToOpcByte(0x40A40000));
        Assert.Equal(0, OpcUaQuality.MapToOpcByte(StatusCodes.BadNodeIdUnknown));
    }

    [Fact]
    public void A_server_that_refuses_the_session_is_told_apart_from_one_that_cannot_be_reached()
    {
        Assert.True(Plugin.IsRefusal(new ServiceResultException(StatusCodes.BadUserAccessDenied, "denied")));
        // A refusal is found even when nested inside an aggregate and an inner exception.
        Assert.True(Plugin.IsRefusal(new AggregateException(new IOException("x"),
            new InvalidOperationException("wrapped", new ServiceResultException(StatusCodes.BadSecurityPolicyRejected, "policy")))));
        // Not-connected and timeout mean unreachable, not refused.
        Assert.False(Plugin.IsRefusal(new ServiceResultException(StatusCodes.BadNotConnected, "down")));
        Assert.False(Plugin.IsRefusal(new TimeoutException()));

        // Only an opc.tcp URL with a host passes. Another scheme, or a bare host name, yields a
        // problem text.
        Assert.Null(Plugin.UrlProblem("opc.tcp://plc01:4840/path"));
        Assert.NotNull(Plugin.UrlProblem("http://plc01:4840"));
        Assert.NotNull(Plugin.UrlProblem("plc01"));
    }

    [Fact]
    public void Every_security_policy_the_settings_offer_resolves_to_that_policy_and_keeps_its_mode()
    {
        // Every non-null option offered must resolve to a real policy and keep SignAndEncrypt.
        foreach (var option in new Settings().GetSecurityPolicyOptions().Where(o => o.Value is not null))
        {
            var settings = new Settings { SecurityPolicy = (string)option.Value!, SecurityMode = "SignAndEncrypt" };
            var policy = Plugin.ResolveSecurityPolicy(settings);
            Assert.NotEqual(SecurityPolicies.None, policy);
            Assert.Equal(MessageSecurityMode.SignAndEncrypt, Plugin.ResolveSecurityMode(settings, policy));
        }
        Assert.Equal(SecurityPolicies.Aes128_Sha256_RsaOaep, Plugin.ResolveSecurityPolicy(new Settings { SecurityPolicy = "Aes128_Sha256_RsaOaep" }));
        // With no policy set, the result is None.
        Assert.Equal(SecurityPolicies.None, Plugin.ResolveSecurityPolicy(new Settings()));
    }
}
