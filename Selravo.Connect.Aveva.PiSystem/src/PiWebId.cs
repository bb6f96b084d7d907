namespace Selravo.Connect.Aveva.PiSystem;

/// <summary>
/// Returned by <see
/// cref="IPiWebApiClient.RegisterStreamUpdatesAsync(string,System.Threading.CancellationToken)"/>
/// — the stream WebID for the registered path plus the initial poll marker.
/// </summary>
public sealed record PiWebId(string WebId, string Marker);
