using Selravo.Atlas.Infrastructure.Persistence.Validation;

namespace Selravo.Atlas.Infrastructure.Sessions;

/// <summary>
/// Discards the verdict — for callers with no request context to report back to.
/// </summary>
/// <remarks>
/// <para>
/// Used where no ambient capture is in scope. Routing the verdict anywhere else could surface it
/// in an unrelated operation's response; no verdict is the honest answer when there is no request
/// to attribute it to.
/// </para>
/// <para>
/// Stateless, hence the shared instance.
/// </para>
/// </remarks>
public sealed class NullSaveValidationReporter : ISaveValidationReporter
{
    /// <summary>The shared, stateless instance.</summary>
    public static readonly NullSaveValidationReporter Instance = new();

    /// <inheritdoc />
    public void ReportOutstanding(IReadOnlyList<ValidationViolation> outstanding)
    {
    }
}
