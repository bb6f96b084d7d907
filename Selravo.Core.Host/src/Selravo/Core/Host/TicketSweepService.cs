namespace Selravo.Core.Host;

/// <summary>
/// Background service that deletes expired <c>.ticket</c> files in the
/// dedicated <c>AuthenticationTickets</c> subfolder of the Certificates
/// directory. Hosted alongside <see cref="LocalTicketStore"/> wherever
/// the writability probe in <see cref="SelravoTicketStoreExtensions.AddSelravoTicketStore"/>
/// returned <c>true</c>.
///
/// Runs immediately once on startup, then every 30 minutes thereafter.
/// Ticket files are stamped with the ticket's expiry; files whose timestamp
/// lies more than one hour in the past are removed, as are orphaned temp
/// files older than that.
/// </summary>
internal sealed class TicketSweepService : Microsoft.Extensions.Hosting.BackgroundService
{
    /// <summary>
    /// Sweeps at startup and then every 30 minutes, so expired files linger at most about 90
    /// minutes.
    /// </summary>
    private static readonly TimeSpan SweepInterval = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Grace after expiry; with a file stamped expiring at 10:00 the first sweep from 11:00 deletes
    /// it.
    /// </summary>
    private static readonly TimeSpan ExpiryGrace = TimeSpan.FromHours(1);

    private readonly string _ticketsPath;
    private readonly ILogger<TicketSweepService> _logger;

    public TicketSweepService(
        string ticketsPath,
        ILogger<TicketSweepService> logger)
    {
        _ticketsPath = ticketsPath;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Runs before the first tick so files left from an earlier run are cleared without waiting
        // 30 minutes.
        SweepOnce();

        using var timer = new PeriodicTimer(SweepInterval);
        try
        {
            // Returns false or throws once stoppingToken is cancelled, ending the loop.
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                SweepOnce();
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Graceful shutdown.
        }
    }

    /// <summary>Called once at startup and every 30 minutes by the timer loop. Runs inline.</summary>
    internal void SweepOnce()
    {
        // A missing directory is not an error; nothing has been written yet.
        if (!Directory.Exists(_ticketsPath))
        {
            return;
        }

        var deleted = 0;
        // One timestamp per pass so every file is judged against the same cutoff.
        var now = DateTime.UtcNow;
        // A ticket file's timestamp is its ticket's expiry, so anything older
        // than the grace window has expired.
        var expiryThreshold = now - ExpiryGrace;
        try
        {
            // Top level only: the store writes all files directly in this folder.
            foreach (var file in Directory.EnumerateFiles(_ticketsPath, "*.ticket", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    // This is the ticket expiry set by the store, not the real write time.
                    var lastWrite = File.GetLastWriteTimeUtc(file);
                    if (lastWrite < expiryThreshold)
                    {
                        // Expired means the session ended at least one hour ago, so deleting
                        // cannot sign anyone out early.
                        File.Delete(file);
                        deleted++;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // File in use (held open by another process) or transiently
                    // locked — skip, next pass will retry.
                    _logger.LogDebug(
                        ex,
                        "Failed to delete expired ticket file {Path}: {Message}",
                        file,
                        ex.Message);
                }
            }

            // Also tidy any orphaned temp files left behind by an aborted write
            // (process kill mid-WriteAllBytes, etc.). Same expiry threshold so
            // we never delete an in-flight write a concurrent request is
            // about to rename into place.
            foreach (var tmp in Directory.EnumerateFiles(_ticketsPath, "*.tmp-*", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    // A temp file keeps its real write time, so only ones at least an hour old are
                    // removed.
                    if (File.GetLastWriteTimeUtc(tmp) < expiryThreshold)
                    {
                        File.Delete(tmp);
                        deleted++;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _logger.LogDebug(
                        ex,
                        "Failed to delete orphaned temp file {Path}: {Message}",
                        tmp,
                        ex.Message);
                }
            }

            if (deleted > 0)
            {
                _logger.LogInformation(
                    "Ticket sweep: deleted {Count} expired ticket and orphaned temp file(s)",
                    deleted);
            }
            else
            {
                _logger.LogDebug("Ticket sweep: no expired tickets found");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Covers failure enumerating the directory; the next timer pass tries again.
            _logger.LogWarning(ex, "Ticket sweep failed: {Message}", ex.Message);
        }
    }
}
