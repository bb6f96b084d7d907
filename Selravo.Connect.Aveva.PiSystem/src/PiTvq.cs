namespace Selravo.Connect.Aveva.PiSystem;

/// <summary>
/// One time-value-quality observation.
/// - <see cref="Timestamp"/> is the raw PI timestamp string.
/// - <see cref="Value"/> is the raw PI value.
/// </summary>
public sealed record PiTvq(
    string Timestamp,
    object? Value,
    bool Good,
    bool Questionable,
    bool Substituted);
