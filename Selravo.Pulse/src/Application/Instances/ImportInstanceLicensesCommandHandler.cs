using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Core.Licensing;
using Selravo.Pulse.Domain.Licenses;
using Selravo.Pulse.Presentation.Mapping.Licenses;
using Selravo.Pulse.Shared;
using Selravo.Portal.Shared.Licenses;
using Selravo.Portal.Shared.Notifications;

namespace Selravo.Pulse.Application.Instances;

// Installs a component's licenses by hand from a license bundle. Each license
// in the bundle replaces a stored license with the same id, or is added when
// none exists yet.
internal sealed class ImportInstanceLicensesCommandHandler : ICommandHandler<ImportInstanceLicensesCommand, List<ImportedLicense>>
{
    private const string Entity = "License";

    private IPulse pulse;
    private ILicenseVerifier verifier;
    private ILicenseCache cache;
    private ILogger<ImportInstanceLicensesCommandHandler>? logger;

    public ImportInstanceLicensesCommandHandler(IPulse pulse, ILicenseVerifier verifier,
        ILicenseCache cache, ILogger<ImportInstanceLicensesCommandHandler>? logger = null)
    {
        this.pulse = pulse;
        this.verifier = verifier;
        this.cache = cache;
        this.logger = logger;
    }

    public async Task<Result<List<ImportedLicense>>> Handle(ImportInstanceLicensesCommand request, CancellationToken cancellationToken)
    {
        // Shape first - every failure below names which bundle, which
        // declared ids, and the reason, so an operator can tell bundles
        // apart from the error dialog alone, without digging through logs.
        LicenseBundleReadResult read = LicenseBundleReader.Read(request.Bundle);

        if (!read.IsValid || read.Envelope == null)
        {
            // The shape check failed before any ids could be read, so the refusal carries an empty
            // id list and the log shows "-" for them.
            return this.Refuse(request.InstanceId, System.Array.Empty<string>(), read.Error!, read.OffendingFile);
        }

        LicenseBundleEnvelope envelope = read.Envelope;
        // Captured before the signature check so that every later refusal can still list what the
        // bundle claimed to hold.
        string[] declaredIds = envelope.Licenses.Select(l => l.Id).ToArray();

        // An envelope stamped for a different instance is a routing mistake,
        // and refusing here keeps one instance's licenses out of another's.
        if (!string.Equals(envelope.InstanceId, request.InstanceId, System.StringComparison.Ordinal))
        {
            return this.Refuse(request.InstanceId, declaredIds,
                $"The license file is for instance '{envelope.InstanceId}', but this instance is '{request.InstanceId}'.", null);
        }

        // An id-shaped envelope is no proof of a real instance, so the bundle
        // must name an instance this Pulse already knows. Checked after the
        // envelope shape, but before the signature verdict.
        List<Domain.Instances.Instance> knownInstances = await this.pulse.Instances.GetAllAsync();

        // Compared with ==, which is ordinal for strings, matching the ordinal routing check
        // above.
        bool instanceKnown = knownInstances.Any(i => i.InstanceId == envelope.InstanceId);

        if (!instanceKnown)
        {
            return this.Refuse(request.InstanceId, declaredIds,
                $"Instance '{envelope.InstanceId}' is not known to Pulse. Its component must have reported in to this Pulse at least once - or Portal must have mirrored it - before its licenses can be loaded by hand.",
                null, errorType: ErrorType.NotFound);
        }

        // Refused only after the instance checks, so an empty bundle for an unknown instance
        // reports NotFound rather than this.
        if (envelope.Licenses.Count == 0)
        {
            return this.Refuse(request.InstanceId, declaredIds, "The license file contains no licenses.", null);
        }

        // From here on only verified.Licenses is used; the unverified envelope list serves only
        // for ids in messages.
        LicenseBundleVerifyResult verified = LicenseBundleReader.Verify(envelope, this.verifier);

        if (!verified.IsValid)
        {
            return this.Refuse(request.InstanceId, declaredIds, verified.Error!, verified.OffendingFile);
        }

        // Only this instance's own license is applied to the license cache.
        bool ownLicense = string.Equals(envelope.InstanceId, this.pulse.Serial, System.StringComparison.Ordinal);

        var applied = new List<ImportedLicense>(verified.Licenses.Count);

        // Writes are not rolled back: a failure midway leaves the earlier licenses stored and
        // cached, and the warning records how many were applied.
        try
        {
            foreach (VerifiedBundleLicense license in verified.Licenses)
            {
                License domain = LicenseDtoMapper.FromEnvelope(
                    new LicenseJwtDto(license.License, license.Jwt), license.IssuedAtUnix, envelope.InstanceId);

                // A license id seen twice in one bundle is added the first time and replaced the
                // second, so the later entry wins.
                License? existing = await this.pulse.Licenses.GetAsync(domain.Id);
                bool replace = existing != null;

                if (replace)
                {
                    await this.pulse.Licenses.UpdateAsync(domain);
                }
                else
                {
                    await this.pulse.Licenses.AddAsync(domain);
                }

                ChangeType changeType = replace ? ChangeType.Updated : ChangeType.Created;

                if (ownLicense)
                {
                    // Applied after the store write succeeds, so the cache never holds a license
                    // the store rejected.
                    this.cache.Apply(license.License, license.Jwt, license.IssuedAtUnix, changeType);
                }

                applied.Add(new ImportedLicense(domain, changeType));
            }
        }
        catch (System.Exception ex)
        {
            this.logger?.LogWarning(
                "License import for instance {InstanceId} failed after applying {Applied} of {Count} license(s) ({LicenseIds}): {Error}",
                request.InstanceId, applied.Count, verified.Licenses.Count, string.Join(", ", declaredIds), ex.Message);
            // A store failure surfaces as EntityNotUpdated against the instance, not as a
            // LicenseImportRefused validation error.
            return Result.Failure<List<ImportedLicense>>(
                Error.EntityNotUpdated(Entity, request.InstanceId, ex.Message));
        }

        this.logger?.LogInformation(
            "License import for instance {InstanceId} succeeded: {Count} license(s) ({LicenseIds}), {Created} added, {Updated} replaced",
            request.InstanceId, applied.Count, string.Join(", ", applied.Select(a => a.License.Id)),
            applied.Count(a => a.ChangeType == ChangeType.Created), applied.Count(a => a.ChangeType == ChangeType.Updated));

        return Result.Success(applied);
    }

    // Logs the refusal with its full diagnostic context - which instance, the
    // reason, the bundle's offending file, and every license id it declared -
    // then returns a failure carrying the reason. The default is Validation;
    // an unknown instance is NotFound. When the bundle names an offending
    // file, the message names it too.
    private Result<List<ImportedLicense>> Refuse(string instanceId, System.Collections.Generic.IReadOnlyCollection<string> declaredIds, string reason, string? offendingFile, ErrorType errorType = ErrorType.Validation)
    {
        this.logger?.LogWarning(
            "License import for instance {InstanceId} refused: {Reason} (file: {OffendingFile}, {Count} license(s) declared: {LicenseIds})",
            instanceId, reason, offendingFile ?? "-", declaredIds.Count, declaredIds.Count == 0 ? "-" : string.Join(", ", declaredIds));

        // For example, reason "bad signature" with file "a.jwt" becomes "bad signature (in
        // 'a.jwt')".
        string message = offendingFile == null ? reason : $"{reason} (in '{offendingFile}')";

        return Result.Failure<List<ImportedLicense>>(new Error("Error.LicenseImportRefused", message, errorType));
    }
}
