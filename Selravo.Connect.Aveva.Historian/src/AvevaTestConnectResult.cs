namespace Selravo.Connect.Aveva.Historian;

/// <summary>
/// The auto-test probe's inspection result - the three-stage chain the browse
/// gating relies on, evaluated in order and short-circuiting (a later stage is
/// only meaningful once every earlier one held).
/// </summary>
/// <param name="ServerReachable">
/// Stage 1 - the SQL Server TCP listener is up. The only probe that can honestly
/// fail independently of the other two (P13.11).
/// </param>
/// <param name="CredentialsValid">
/// Stage 2 - the configured username/password authenticated. Only a non-null
/// SqlException whose class is lower than 14 reports <c>false</c>: driver-class
/// connection failures, Secure-Connection-Level rejections, and any other
/// non-authentication error propagates - an infrastructure fault is never
/// smeared onto the credentials field (P13.11).
/// </param>
/// <param name="IsHistorianRuntime">
/// Stage 3 - the connected database exposes the AVEVA Historian schema
/// (<c>Tag</c>/<c>AnalogTag</c>/<c>History</c>, probed via
/// <c>OBJECT_ID('dbo.Tag','U')</c>).
/// </param>
/// <param name="ServerVersion">
/// The engine name and version straight off the connection info message - a
/// plain <c>(n)varchar</c> rendering, exactly what the
/// <c>$connect:test-connection</c> probe shape folds into its version fields.
/// </param>
/// <param name="DatabaseAccessible">
/// Stage 2.5 - the configured login's default database is actually reachable. A
/// login can authenticate at the SERVER and still have its default database
/// ALREADY OFFLINE (SQL Server error 942 "database is currently unavailable" -
/// the symptom observed against a historian admin account whose default
/// database was offline); screening the connector out on
/// <see cref="CredentialsValid"/> alone then left the saved database name
/// unchecked and the operator deadlocked at the Database picker (P13.11).
/// </param>
/// <param name="FailureDetail">
/// A plain-language reason for a chain that HELD at the server and login (so
/// <see cref="ConnectorTestConnectionResult"/> screens Publish out) but did NOT
/// reach the historian - currently only an offline default database. <c>null</c>
/// on every other outcome, including a healthy historian and the later
/// not-a-historian stage.
/// </param>
internal readonly record struct AvevaTestConnectResult(
    bool ServerReachable, bool CredentialsValid, bool IsHistorianRuntime,
    string? ServerVersion, bool DatabaseAccessible = true, string? FailureDetail = null,
    bool CertificateRejected = false);
