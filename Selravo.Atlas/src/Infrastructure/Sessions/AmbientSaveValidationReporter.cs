using Selravo.Atlas.Infrastructure.Persistence.Validation;

namespace Selravo.Atlas.Infrastructure.Sessions;

/// <summary>
/// Routes a save's validation verdict to whichever request initiated it, without threading the
/// answer through every call site between that request and the commit pipeline.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why ambient rather than a parameter:</b> the validation calls sit below interfaces that are
/// honored by more than one implementation. Adding an out-parameter to each signature would ripple
/// through every caller for the sake of one HTTP concern. An <see cref="System.Threading.AsyncLocal{T}"/>
/// carries the answer from the request down to the save instead.
/// </para>
/// <para>
/// When no capture is in scope the report is simply discarded: a missed HTTP <em>advisory</em>,
/// never a wrong one.
/// </para>
/// </remarks>
public sealed class AmbientSaveValidationReporter : ISaveValidationReporter
{
    private static readonly AsyncLocal<SaveValidationCapture?> Current = new();

    /// <summary>
    /// Begins capturing for the current async context.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Always pair with a <c>using</c>: the capture installs itself on <c>Current</c> and must
    /// restore the prior value, or a later request running on a reused thread inherits this
    /// request's capture and reports its outstanding set into the wrong response body.
    /// </para>
    /// <para>
    /// Work detached from the request (<c>Task.Run</c>, a fire-and-forget reaction) copies the
    /// context at spawn; if it records only after the scope has been disposed, it writes into this
    /// capture alone, so its verdict is dropped rather than routed to a different request.
    /// </para>
    /// </remarks>
    public static SaveValidationCapture Capture()
    {
        // Captures nest: the prior value is kept so disposing an inner scope hands reporting back
        // to the outer one instead of clearing it.
        var previous = Current.Value;
        var capture = new SaveValidationCapture(previous);
        Current.Value = capture;
        return capture;
    }

    /// <summary>
    /// Restore sets the value unconditionally, so disposing scopes out of order reinstates
    /// whichever previous capture the disposed scope remembered.
    /// </summary>
    internal static void Restore(SaveValidationCapture? previous) => Current.Value = previous;

    /// <inheritdoc />
    public void ReportOutstanding(IReadOnlyList<ValidationViolation> outstanding) =>
        Current.Value?.Record(outstanding);
}

/// <summary>
/// Reads back the most recently reported outstanding set for a scope opened by
/// <see cref="AmbientSaveValidationReporter.Capture"/>.
/// </summary>
public sealed class SaveValidationCapture : IDisposable
{
    private readonly SaveValidationCapture? _previous;

    internal SaveValidationCapture(SaveValidationCapture? previous) => _previous = previous;

    /// <summary>
    /// The outstanding set captured during this scope; empty when validation had nothing to say.
    /// </summary>
    public IReadOnlyList<ValidationViolation> Outstanding { get; private set; } = Array.Empty<ValidationViolation>();

    /// <summary>True when the captured set is non-empty.</summary>
    public bool HasOutstanding => Outstanding.Count > 0;

    /// <summary>
    /// Each report replaces the last rather than appending, so with several saves in one scope only
    /// the final outstanding set is kept.
    /// </summary>
    internal void Record(IReadOnlyList<ValidationViolation> outstanding) => Outstanding = outstanding;

    /// <inheritdoc />
    public void Dispose() => AmbientSaveValidationReporter.Restore(_previous);
}
