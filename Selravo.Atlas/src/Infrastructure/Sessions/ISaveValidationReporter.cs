using MediatR;
using System.Collections.Generic;
using Selravo.Atlas.Infrastructure.Persistence.Validation;

namespace Selravo.Atlas.Infrastructure.Sessions;

/// <summary>
/// Reports violations that the publish-time validation gate cannot volunteer
/// loudly to the mutating caller.
/// </summary>
public interface ISaveValidationReporter
{
    /// <summary>
    /// Violations still outstanding after publish validation, passed on so they are not lost
    /// silently.
    /// </summary>
    void ReportOutstanding(IReadOnlyList<ValidationViolation> outstanding);
}
