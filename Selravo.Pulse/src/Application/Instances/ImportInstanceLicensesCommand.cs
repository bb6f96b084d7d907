using MessagePack;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Portal.Shared.Notifications;

namespace Selravo.Pulse.Application.Instances;

/// <summary>
/// Bundle holds the packed licence set for one instance; each result row reports a licence as added
/// or changed.
/// </summary>
public record ImportInstanceLicensesCommand(string InstanceId, byte[] Bundle)
    : ICommand<List<ImportedLicense>>;

/// <summary>
/// One row of the import result.
/// </summary>
public sealed record ImportedLicense(Domain.Licenses.License License, ChangeType ChangeType);
