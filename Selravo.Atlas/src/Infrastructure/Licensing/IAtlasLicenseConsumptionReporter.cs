/*
 * Reports license consumption either on demand through an awaitable call or by handing over an
 * ontology counts snapshot, which can be flagged as a seed.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Selravo.Atlas.Infrastructure.Licensing;

public interface IAtlasLicenseConsumptionReporter
{
    Task ReportNowAsync(CancellationToken ct = default);
    void Report(AtlasOntologyCountsSnapshot counts, bool seed = false);
}
