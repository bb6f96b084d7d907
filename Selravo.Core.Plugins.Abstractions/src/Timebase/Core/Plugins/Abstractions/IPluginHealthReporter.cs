namespace Selravo.Core.Plugins.Abstractions;

/// <summary>
/// Plugin-facing seam for reporting a failure the plugin itself knows about,
/// rather than one the host discovers by watching it throw.
/// </summary>
public interface IPluginHealthReporter
{
    /// <summary>
    /// Mark this plugin faulted with <paramref name="reason"/> as the detail.
    ///
    /// <para>Idempotent: reporting the same reason twice is silent. A protocol
    /// handler sees each bad PDU once but can see it forty times a second, and
    /// the record should not be forty identical lines.</para>
    /// </summary>
    void ReportUnhealthy(string reason);

    /// <summary>
    /// Clear a fault this reporter raised. A no-op when nothing is reported as
    /// wrong — in particular it will not clear a fault the host itself
    /// recorded, which the plugin never asked to put there.
    /// </summary>
    void ReportHealthy();
}
