using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Selravo.Bridge.Eclipse.SparkplugB;

/// <summary>
/// Publishes Sparkplug B messages for batches of device rows, and can reset its device
/// state so the next batch begins with device births.
/// </summary>
internal interface ISparkplugPublisher : IAsyncDisposable
{
    /// <summary>Publishes the Sparkplug B messages for the supplied device rows.</summary>
    Task PublishRowsAsync(
        SparkplugConnectionSettings connection,
        IReadOnlyList<SparkplugDeviceRow> rows,
        CancellationToken ct);

    /// <summary>Forgets all device aliases/caches so the next batch starts with device births.</summary>
    Task ResetDevicesAsync(CancellationToken ct);
}
