using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Caching.Memory;

namespace Selravo.Core.Host;

/// <summary>
/// A <see cref="ITicketStore"/> that keeps each authentication ticket in an
/// in-memory cache and, when the tickets directory is writable, mirrors it,
/// protected by Data Protection, to <c>.ticket</c> files in a dedicated
/// <c>AuthenticationTickets</c> subfolder of the Certificates directory.
///
/// <para>
/// Default cookie sessions carry the entire serialized ticket in the cookie,
/// which claims-rich identities can push past the browser cookie size limit.
/// Storing the ticket here makes the cookie carry only the ticket key,
/// regardless of identity size.
/// </para>
///
/// <para>
/// Disk-absent mode: the <c>.ticket</c> mirror is best-effort. When the
/// directory is not writable, tickets are held in the cache only and sessions
/// do not survive a process restart; the user signs in again.
/// </para>
///
/// <para>
/// On a cache miss <see cref="RetrieveAsync"/> reads the <c>.ticket</c> file
/// back. Its bytes are only used after they unprotect through the same Data
/// Protection chain, so a planted file without the key material has no effect.
/// </para>
/// </summary>
internal sealed class LocalTicketStore : ITicketStore
{
    /// <summary>
    /// Used when a ticket carries no ExpiresUtc, giving 14 days from now as the cache and file
    /// expiry.
    /// </summary>
    private static readonly TimeSpan FallbackTicketLifetime = TimeSpan.FromDays(14);

    private readonly string _ticketsPath;
    private readonly IDataProtector _protector;
    private readonly IMemoryCache _cache;
    private readonly ILogger<LocalTicketStore> _logger;
    /// <summary>
    /// Fixed at registration from the writability probe; when false no file is ever read, written
    /// or deleted.
    /// </summary>
    private readonly bool _persistToDisk;

    public LocalTicketStore(
        string ticketsPath,
        IDataProtector protector,
        IMemoryCache cache,
        ILogger<LocalTicketStore> logger,
        bool persistToDisk)
    {
        _ticketsPath = ticketsPath;
        _protector = protector;
        _cache = cache;
        _logger = logger;
        _persistToDisk = persistToDisk;
    }

    /// <summary>
    /// Writes + caches the ticket under a freshly generated key.
    /// </summary>
    public Task<string> StoreAsync(AuthenticationTicket ticket)
    {
        // Each store gets a new random key, so two sessions never share a file or cache entry.
        var key = GenerateKey();
        Write(key, ticket);
        return Task.FromResult(key);
    }

    /// <summary>
    /// Rewrites the ticket under the same key when the framework renews it.
    /// </summary>
    public Task RenewAsync(string key, AuthenticationTicket ticket)
    {
        // Invalid keys are ignored rather than thrown on, matching RetrieveAsync and RemoveAsync.
        if (!IsValidKey(key))
        {
            return Task.CompletedTask;
        }

        Write(key, ticket);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Retrieves the ticket for <paramref name="key"/>. Returns the cached
    /// copy on hit; on miss falls back to the protected <c>.ticket</c> file
    /// when disk persistence is enabled (so sessions survive a process
    /// restart); otherwise returns <see langword="null"/> so the request is
    /// treated as signed out.
    /// </summary>
    public Task<AuthenticationTicket?> RetrieveAsync(string key)
    {
        // Checked before any cache lookup or path building, so a key from a cookie can never reach
        // Path.Combine unchecked.
        if (!IsValidKey(key))
        {
            return Task.FromResult<AuthenticationTicket?>(null);
        }

        // In-cache hit (the common case after the first request from the current
        // process).
        if (_cache.TryGetValue(key, out byte[]? serialized))
        {
            // Cache holds unprotected serialized bytes, so a hit needs no Data Protection call.
            return Task.FromResult(Deserialize(serialized));
        }

        if (!_persistToDisk)
        {
            // Disk-absent mode: nothing to fall back to. Cache miss on a fresh
            // process means the user must sign in again.
            return Task.FromResult<AuthenticationTicket?>(null);
        }

        // Disk fallback: unprotect, re-cache and return. A planted .ticket file
        // still has to unprotect via the Data Protection chain, which is not
        // possible without the protector material.
        var filePath = Path.Combine(_ticketsPath, key + ".ticket");
        // A missing file is a plain miss; the end of the method returns null for it.
        if (File.Exists(filePath))
        {
            try
            {
                var fileBytes = File.ReadAllBytes(filePath);
                // Throws CryptographicException on bytes not protected by this purpose and
                // keyring, handled below.
                var unprotected = _protector.Unprotect(fileBytes);
                var ticket = Deserialize(unprotected);
                if (ticket is null)
                {
                    // The bytes unprotected but would not deserialize, so the file can never
                    // succeed and is removed.
                    BestEffortDelete(filePath, "deserialization failed");
                    return Task.FromResult<AuthenticationTicket?>(null);
                }
                // Re-cached with the ticket's own expiry so the cache never outlives the session;
                // missing expiry gets 14 days.
                var expiresUtc = ticket.Properties.ExpiresUtc ?? DateTimeOffset.UtcNow + FallbackTicketLifetime;
                _cache.Set(key, unprotected, expiresUtc);
                return Task.FromResult<AuthenticationTicket?>(ticket);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // The file was protected under a different keyring (rotated,
                // removed, or the certificates directory was reset). Treat it as
                // a cache miss; the user will be issued a fresh ticket.
                //
                // Delete the stale file best-effort so we don't re-throw on
                // every subsequent retrieve for the same key.
                BestEffortDelete(filePath, "deserialization failed");
                // Without this delete the same stale file would be read and fail on every request
                // carrying that key.
                return Task.FromResult<AuthenticationTicket?>(null);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                // Same recovery path for other structural failures: the
                // .ticket file is not usable; delete best-effort and treat
                // as a miss.
                BestEffortDelete(filePath, "deserialization failed");
                return Task.FromResult<AuthenticationTicket?>(null);
            }
            catch (IOException ex)
            {
                // Disk-level read failure (locked file mid-write, transient
                // share lock). Log + surface as a cache miss rather than
                // failing the request.
                _logger.LogWarning(
                    ex,
                    "Failed to read ticket file {Key}: {Message}",
                    key,
                    ex.Message);
                // The file is left in place here, since a lock may be transient and a later read
                // can succeed.
                return Task.FromResult<AuthenticationTicket?>(null);
            }
        }

        return Task.FromResult<AuthenticationTicket?>(null);
    }

    /// <summary>
    /// Removes the cached + on-disk copy.
    /// </summary>
    public Task RemoveAsync(string key)
    {
        if (!IsValidKey(key))
        {
            return Task.CompletedTask;
        }

        // Cache removal happens even in disk-absent mode; the file delete needs persistence
        // enabled.
        _cache.Remove(key);
        if (_persistToDisk)
        {
            var filePath = Path.Combine(_ticketsPath, key + ".ticket");
            BestEffortDelete(filePath, "RemoveAsync");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Defensive key-shape guard. Keys are 32-byte random values encoded as
    /// base64-url (ASCII <c>[A-Za-z0-9_-]</c>, 43 chars without padding);
    /// rejecting anything else keeps a key from ever forming a path outside
    /// the tickets directory.
    /// </summary>
    internal static bool IsValidKey(string key)
    {
        // 32 bytes base64-url encoded without padding is exactly 43 characters (32 × 8 / 6 rounded
        // up).
        if (string.IsNullOrEmpty(key) || key.Length != 43)
        {
            return false;
        }
        foreach (var c in key)
        {
            // Letters, digits, '_' and '-' only, so no '.', '/' or '\' can form a path segment.
            if (!(
                (c >= 'A' && c <= 'Z') ||
                (c >= 'a' && c <= 'z') ||
                (c >= '0' && c <= '9') ||
                c == '_' ||
                c == '-'))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// 256-bit cryptographically-random key, base64-url encoded without
    /// padding. Computed by the framework's <see cref="WebEncoders"/> so the
    /// output matches the alphabet <see cref="IsValidKey"/> accepts.
    /// </summary>
    private static string GenerateKey()
    {
        // 32 random bytes give a 256-bit key that cannot be guessed from other issued keys.
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        return WebEncoders.Base64UrlEncode(bytes);
    }

    /// <summary>
    /// Caches the serialized bytes (always) and persists the protected bytes
    /// to disk when the tickets directory is writable.
    ///
    /// <para>
    /// Atomic-write pattern (write-then-rename): the bytes land in a sibling
    /// <c>{key}.tmp-</c> + GUID file first, then
    /// <see cref="File.Move(string, string, bool)"/> renames it over the
    /// destination with <c>overwrite: true</c>, so a concurrent
    /// <see cref="RetrieveAsync"/> never reads a half-written file.
    /// </para>
    /// </summary>
    private void Write(string key, AuthenticationTicket ticket)
    {
        var serialized = TicketSerializer.Default.Serialize(ticket);
        // Protected before caching so the disk copy never holds plain serialized bytes.
        var protectedBytes = _protector.Protect(serialized);

        // Computed once so cache expiry and file timestamp agree for the sweeper.
        var expiresUtc = ExpiresUtc(ticket);

        // Absolute expiration at the ticket's own expiry.
        _cache.Set(key, serialized, expiresUtc);

        if (!_persistToDisk)
        {
            // Disk-absent mode: keep the ticket in the process cache only and
            // skip every filesystem write. A restart requires a fresh sign-in.
            return;
        }

        var filePath = Path.Combine(_ticketsPath, key + ".ticket");
        // The GUID suffix keeps concurrent writes of the same key from sharing a temp file; it
        // matches the sweeper's "*.tmp-*" pattern.
        var tempPath = Path.Combine(_ticketsPath, key + ".tmp-" + Guid.NewGuid().ToString("N"));

        try
        {
            File.WriteAllBytes(tempPath, protectedBytes);
            // Replacing in one rename means readers see the old or the new file, never a partial
            // one.
            File.Move(tempPath, filePath, overwrite: true);

            // Stamp the file with the ticket's expiry so the sweeper can delete
            // it once that has passed.
            File.SetLastWriteTimeUtc(filePath, expiresUtc.UtcDateTime);
        }
        catch (Exception wrEx) when (wrEx is IOException or UnauthorizedAccessException)
        {
            // Disk full, transient share lock, or an unwritable directory.
            // The cached copy survives for the current process.
            _logger.LogWarning(
                wrEx,
                "Failed to persist ticket {Key} to disk: {Message}",
                key,
                wrEx.Message);

            // Best-effort temp cleanup so the next sweep doesn't have to chase it.
            try
            {
                // Only the temp file is removed; an existing .ticket from an earlier write stays.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // Already-logged-above path: secondary failure is silent.
            }
        }
    }

    private static AuthenticationTicket? Deserialize(byte[]? serialized)
    {
        if (serialized is null)
        {
            return null;
        }
        try
        {
            // Any failure maps to null, so callers treat corrupt bytes as signed out instead of
            // throwing.
            return TicketSerializer.Default.Deserialize(serialized);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Must match the fallback used on disk read so re-cached entries keep the same expiry rule.
    /// </summary>
    private static DateTimeOffset ExpiresUtc(AuthenticationTicket ticket)
        => ticket.Properties.ExpiresUtc ?? DateTimeOffset.UtcNow + FallbackTicketLifetime;

    /// <summary>
    /// Best-effort tidy-up for ticket files that are no longer wanted.
    /// Failures here are not actionable, so they are only logged at debug.
    /// </summary>
    private void BestEffortDelete(string filePath, string reason)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch (Exception delEx) when (delEx is IOException or UnauthorizedAccessException)
        {
            // A file left behind is removed later by the sweeper once its expiry timestamp has
            // passed.
            _logger.LogDebug(
                delEx,
                "Could not delete ticket file {Path} ({Reason}): {Message}",
                filePath,
                reason,
                delEx.Message);
        }
    }
}
