/*
 * Tests licence evaluation and bundle reading against an in-memory LicenseCache and a state store
 * that writes into a temporary folder, which Dispose removes after each test.
 */
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Selravo.Core.Licensing;
using Selravo.Portal.Shared.Licenses;
using Selravo.Portal.Shared.Metrics;
using Selravo.Portal.Shared.Notifications;

namespace Selravo.Core.Tests;

public sealed class LicensingTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("selravo-licence-").FullName;

    public void Dispose() => Directory.Delete(_data, recursive: true);

    /// <summary>
    /// Each call builds a fresh evaluator over the given cache; within one test, only the store's
    /// folder is shared.
    /// </summary>
    private LicenseEvaluator Evaluator(LicenseCache cache) =>
        new(cache, new MpacLicenseStateStore(_data, "Historian", NullLogger.Instance), NullLogger<LicenseEvaluator>.Instance);

    [Fact]
    public void Without_a_licence_the_gate_refuses()
    {
        var evaluation = Evaluator(new LicenseCache()).Evaluate("tags", 1);

        Assert.Equal(LicenseGateAction.Refuse, LicenseGate.ActionFor(evaluation));
        Assert.Equal(LicenseEvaluator.ReasonNoLicenseCached, evaluation.Reason);
    }

    [Fact]
    public void A_soft_limit_allows_then_warns_within_its_tolerance_then_refuses()
    {
        var cache = new LicenseCache();
        var licence = new LicenseDto
        {
            Id = "L1",
            InstanceId = "I1",
            Metrics = new() { ["tags"] = new MetricDto { Limit = 200, Policy = (int)EnforcementPolicy.Soft } },
        };
        // The licence grants a soft limit of 200 on "tags" and nothing at all on "agents".
        cache.Apply(licence, "token", DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ChangeType.Created);
        var evaluator = Evaluator(cache);

        // At 200 the count is within the limit, 202 falls inside the soft tolerance and only
        // warns, and 203 passes it; a metric the licence never names is refused outright.
        Assert.Equal(LicenseGateAction.Allow, LicenseGate.ActionFor(evaluator.Evaluate("tags", 200)));
        Assert.Equal(LicenseGateAction.AllowWithWarning, LicenseGate.ActionFor(evaluator.Evaluate("tags", 202)));
        Assert.Equal(LicenseGateAction.Refuse, LicenseGate.ActionFor(evaluator.Evaluate("tags", 203)));
        Assert.Equal(LicenseGateAction.Refuse, LicenseGate.ActionFor(evaluator.Evaluate("agents", 1)));
    }

    [Fact]
    public void A_licence_bundle_is_refused_when_no_signing_key_ships()
    {
        var bundle = Encoding.UTF8.GetBytes("""{"instanceId":"I1","instanceType":"Historian","licenses":[{"id":"L1","jwt":"eyJhbGciOiJub25lIn0.eyJpaWQiOiJJMSJ9."}]}""");

        // Reading only parses the envelope, so it succeeds; verifying with a JwtLicenseVerifier
        // built without arguments is the step expected to fail.
        var read = LicenseBundleReader.Read(bundle);
        var verified = LicenseBundleReader.Verify(read.Envelope!, new JwtLicenseVerifier());

        Assert.True(read.IsValid);
        Assert.False(verified.IsValid);
    }
}
