/*
 * Keeps a persisted, append-only mapping between arbitrary object values and uint ids for one
 * hour-long block. The block is stored as an LZ4-compressed MessagePack file whose name's first
 * dot-separated segment encodes the block start. AddAsync assigns ids and marks the block dirty,
 * and a background WriteLoop flushes dirty state every 30 seconds through WriteAsync. WriteAsync
 * serializes, verifies, writes a temp file and swaps it in, keeping the previous file as a .bak
 * that SafeReadFromFileAsync falls back on. ActivateAsync and Deactivate switch the block between
 * writable (both maps in memory, loop running) and read-only (maps dropped, Get rehydrates the
 * reverse map from disk on demand), while a single semaphore serializes adds, writes, hydration,
 * deactivation and deletion.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using MessagePack;
using Microsoft.Extensions.Logging;
using Selravo.Storage.Resources;

namespace Selravo.Storage
{
  /// <summary>
  /// Two in-memory maps mirror each other: _data.Data (value to id) serves AddAsync and
  /// _objectValueLookup (id to value) serves Get; Deactivate drops both, and Get may later
  /// repopulate only the reverse one.
  /// </summary>
  internal class ObjectBlock
  {
    private readonly ILogger _logger;
    private string _tempPath;
    private string _path;
    private ObjectBlockData _data;
    private ConcurrentDictionary<uint, object> _objectValueLookup;
    private readonly bool _active;
    /// <summary>
    /// Dirty flag: set by AddAsync under the semaphore and cleared only after a successful file
    /// swap, so a failed write is retried on the next loop pass.
    /// </summary>
    private bool _writeRequired;
    /// <summary>
    /// Used for writing and for every read, including the .bak fallback, so block files are only
    /// readable with these same compression settings.
    /// </summary>
    private readonly MessagePackSerializerOptions _mpacOptions =
            MessagePackSerializerOptions.Standard.WithCompression(MessagePackCompression.Lz4BlockArray);
    /// <summary>
    /// Its cancellation state doubles as the activity flag: IsActive and ActivateAsync test it
    /// rather than a separate field.
    /// </summary>
    private CancellationTokenSource _writeLoop = new CancellationTokenSource();
    /// <summary>
    /// Capacity 1, so it acts as a mutex for AddAsync's slow path, WriteAsync, HydrateReverseAsync,
    /// Deactivate and Delete.
    /// </summary>
    private SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

    internal ObjectBlock(
      string path,
      ILogger logger,
      bool active = true)
    {
      _path = path;
      _logger = logger;
      _active = active;

      // Parse start time from filename
      var fileInfo = new FileInfo(_path);
      var parts = fileInfo.Name.Split('.');
      // The start is the filename's text before the first dot with ":00" appended, parsed and then
      // marked UTC without conversion; a name that does not parse this way makes the constructor
      // throw.
      var start = DateTime.SpecifyKind(DateTime.Parse(parts[0] + ":00"), DateTimeKind.Utc);
      // The temp file sits beside the block file and reuses the same leading segment, so
      // WriteAsync and Delete address the same temp path for this block.
      _tempPath = Path.Combine(fileInfo.Directory.FullName, parts[0] + ".0000.object.temp");

      if (active)
      {
        if (File.Exists(_path))
        {
          // Blocks the constructor until the file, or its .bak if the file is corrupt, has been
          // read.
          _data = SafeReadFromFileAsync<ObjectBlockData>(_path).GetAwaiter().GetResult();
          // The stored start must equal the one parsed from the name, which catches a file copied
          // or renamed into the wrong hour.
          if (_data.Start != start)
          {
            var blockStartError = new BlockException(
              ExceptionMessages.ResourceManager.GetString("BlockInvalidStart")!,
              _path,
              _data.Start);
            _logger.LogError(blockStartError.Message);
            throw blockStartError;
          }

          var _reverse = new ConcurrentDictionary<uint, object>();
          // Inverts value-to-id into id-to-value; TryAdd keeps the first value if two entries ever
          // shared an id.
          foreach (var kv in _data.Data) _reverse.TryAdd(kv.Value, kv.Key);
          _objectValueLookup = _reverse;
        }
        else
        {
          _data.Version = 1;
          _data.Start = start;
          _data.Data = new Dictionary<object, uint>();
          _objectValueLookup = [];
          _writeRequired = true;
          // The empty map is written at once so a new block's file exists before the constructor
          // returns; if that write fails, _writeRequired stays set and the loop retries.
          WriteAsync().GetAwaiter().GetResult();
        }

        // Always start write loop so the file is written to disk immediately when _writeRequired
        _ = Task.Run(() => WriteLoop(_writeLoop.Token));
      }
      else
      {
        // Secondary holds the block for file-routing; only Start is needed — no file I/O.
        _data.Start = start;
        // Cancelling here makes IsActive false and lets a later ActivateAsync start the loop;
        // _objectValueLookup stays null, so Get hydrates lazily.
        _writeLoop.Cancel();
      }
    }

    internal DateTime Start => _data.Start;

    internal DateTime End => _data.Start.AddHours(1);

    internal bool IsActive => !_writeLoop.IsCancellationRequested;

    // Populate _objectValueLookup from the serialized forward map if it isn't loaded yet.
    private async Task HydrateReverseAsync(CancellationToken cancellationToken = default)
    {
      // Unsynchronised fast path; the check is repeated after taking the semaphore because another
      // caller may have hydrated meanwhile.
      if (_objectValueLookup != null) return;
      await _semaphore.WaitAsync(cancellationToken);
      try
      {
        if (_objectValueLookup != null) return; // double-checked
        // A missing file leaves the reverse map null; Get then returns its fallback string and
        // ActivateAsync starts from an empty map.
        if (!File.Exists(_path))
        {
          _logger.LogWarning("Object block {Path} hydrate skipped - file missing", _path);
          return;
        }

        var data = await SafeReadFromFileAsync<ObjectBlockData>(_path, cancellationToken);
        // Same hour check as the constructor, against the start already held in memory.
        if (data.Start != _data.Start)
        {
          var err = new BlockException(
                ExceptionMessages.ResourceManager.GetString("BlockInvalidStart")!,
                _path,
                data.Start);
          _logger.LogError(err.Message);
          throw err;
        }

        var reverse = new ConcurrentDictionary<uint, object>();
        foreach (var kv in data.Data) reverse.TryAdd(kv.Value, kv.Key);

        // Only the reverse map is rebuilt here; ActivateAsync derives the forward map from it.
        _objectValueLookup = reverse;
        _logger.LogDebug("Object block {Path} reverse map hydrated ({Count} entries)", _path, reverse.Count);
      }
      finally { _ = _semaphore.Release(); }
    }

    // Called by Dataset when this block rotates to Current on a Primary.
    internal async Task ActivateAsync()
    {
      if (!_writeLoop.IsCancellationRequested) return;   // already active
      await HydrateReverseAsync();                        // ensures _objectValueLookup is populated
      _objectValueLookup ??= new ConcurrentDictionary<uint, object>(); // no file yet: start empty

      // Derive the forward map from the reverse lookup to ensure _data.Data is always consistent.
      var forwardMap = new Dictionary<object, uint>(_objectValueLookup!.Count);
      // Because the forward map is rebuilt from the hydrated entries, AddAsync continues numbering
      // from their count plus one after activation.
      foreach (var kv in _objectValueLookup) forwardMap[kv.Value] = kv.Key;
      _data.Data = forwardMap;

      // A cancelled token source cannot be reset, so each activation needs a new one for its loop.
      _writeLoop = new CancellationTokenSource();
      _ = Task.Run(() => WriteLoop(_writeLoop.Token));
      _logger.LogDebug("Object block {Path} write loop started by Dataset", _path);
    }

    // Called by Dataset when this block rotates to Historical or a Secondary peer.
    internal void Deactivate()
    {
      // Synchronous wait: blocks the calling thread until any in-progress write, add or hydration
      // finishes, so the maps are not dropped mid-operation.
      _semaphore.Wait();
      try
      {
        if (_writeRequired)
        {
          // Cannot wipe the reverse lookup while mutations are still pending — a subsequent
          // AddAsync call would find _writeRequired=false, _objectValueLookup=null, and crash.
          _logger.LogWarning("Object block {Path} has pending write, not stopping write loop", _path);
          return;
        }
        // The loop sees this at its next check or during its delay and exits.
        _writeLoop.Cancel();
        _data.Data = null!;          // free forward map
        _objectValueLookup = null!; // clear reverse map; Get() hydrates on demand
        _logger.LogDebug("Object block {Path} write loop stopped by Dataset", _path);
      }
      finally { _ = _semaphore.Release(); }
    }

    private async Task WriteLoop(CancellationToken cancellationToken)
    {
      try
      {
        // The first pass runs immediately, so a dirty block is written right after the loop
        // starts; later passes come 30 seconds apart.
        while (!cancellationToken.IsCancellationRequested)
        {
          try
          {
            if (_writeRequired)
            {
              await this.WriteAsync(cancellationToken);
            }
          }
          catch (OperationCanceledException)
          {
            throw; // Propagate cancellation to exit the loop
          }
          catch (Exception ex)
          {
            // Other failures are logged and the loop keeps going; the dirty flag is still set, so
            // the next pass retries.
            _logger.LogWarning(ex, "Failed to write object block {Path}", _path);
          }

          await Task.Delay(TimeSpan.FromMilliseconds(30000), cancellationToken);
        }
      }
      catch (OperationCanceledException)
      {
        _logger.LogDebug("Object block {Path} write loop cancelled", _path);
      }
    }

    internal async Task WriteAsync(CancellationToken cancellationToken = default)
    {
      // The dirty check happens before taking the semaphore; a clean block returns without locking
      // or touching disk.
      if (_writeRequired)
      {
        // If cancelled while waiting, the exception escapes before the try, so the finally never
        // releases a semaphore this call did not acquire.
        await _semaphore.WaitAsync(cancellationToken);
        try
        {

          // Serialize to memory first — if this fails it's a mapping bug,
          // so we abort before touching the temp file or the original.
          byte[] bytes;
          try
          {
            bytes = MessagePackSerializer.Serialize(_data, _mpacOptions, cancellationToken);
          }
          catch (Exception ex)
          {
            _logger.LogError("Serialization failed for '{Path}': {Exception}. Write aborted to protect existing data.",
              _path, ex.Message);
            return;
          }

          // Verify the serialized bytes can be fully deserialized before trusting them.
          // A type-map bug can produce bytes that serialize cleanly but are un-readable back,
          // making the file permanently unreadable — catch that here, before replacing the original.
          try
          {
            _ = MessagePackSerializer.Deserialize<ObjectBlockData>(bytes, _mpacOptions, cancellationToken);
          }
          catch (Exception ex)
          {
            _logger.LogError("Serialization verification FAILED for '{Path}' ({ByteCount} bytes): {Exception}. Write aborted to protect existing data.",
              _path, bytes.Length, ex.Message);
            return;
          }

          // Write to temp file — a crash here leaves the original intact.
          using (var filestream = new FileStream(
              _tempPath,
              FileMode.Create,
              FileAccess.Write,
              FileShare.None,
              bufferSize: 4096,
              FileOptions.SequentialScan))
          {
            await filestream.WriteAsync(bytes, cancellationToken);
            // Forces the bytes to physical storage before the swap, so the file that replaces the
            // original has reached the disk first.
            filestream.Flush(flushToDisk: true);
          }

          // Atomic replace: original stays intact if this fails.
          if (File.Exists(_path))
          {
            // The previous file is kept as ".bak", the copy SafeReadFromFileAsync restores from
            // when the main file fails to deserialize; each write overwrites that backup.
            File.Replace(_tempPath, _path, _path + ".bak");
          }
          else
          {
            // First write of a new block: there is nothing to back up, so no .bak exists yet.
            File.Move(_tempPath, _path);
          }

          // Cleared while still holding the semaphore; AddAsync sets the flag under the same
          // semaphore, so an add cannot slip in between serializing and clearing and be lost.
          _writeRequired = false;
          return;
        }
        catch (Exception ex)
        {
          _logger.LogWarning("Failed to write file '{Path}': {Exception}", _path, ex.Message);
          try
          {
            // Removes a partial temp file; _writeRequired stays true, so the loop tries again
            // later.
            if (File.Exists(_tempPath))
              File.Delete(_tempPath);
            return;
          }
          catch (Exception cleanupEx)
          {
            _logger.LogWarning("Failed to cleanup temporary file '{TempPath}' after write failure for '{TargetPath}'. Error: {Exception}",
                              _tempPath, _path, cleanupEx.Message);
          }
        }
        finally
        {
          _ = _semaphore.Release();
        }
      }
    }

    private async Task<T> SafeReadFromFileAsync<T>(
      string targetPath,
      CancellationToken cancellationToken = default)
    {
      try
      {
        // Only MessagePackSerializationException triggers the backup path; a missing file or other
        // I/O error propagates to the caller.
        using var filestream = new FileStream(targetPath, FileMode.Open, FileAccess.Read);
        return await MessagePackSerializer.DeserializeAsync<T>(filestream, _mpacOptions,
                                                                         cancellationToken);
      }
      catch (MessagePackSerializationException ex)
      {
        var message = ex.InnerException == null ? ex.Message : ex.Message + " " + ex.InnerException.Message;
        var backupPath = targetPath + ".bak";

        if (!File.Exists(backupPath))
        {
          _logger.LogWarning("Failed to deserialize '{File}': {Error}. No backup available.", targetPath, message);
          throw; // This rethrows with the classes StackTrace
        }

        _logger.LogWarning("Failed to deserialize '{File}': {Error}. Attempting restore from backup ...", targetPath, message);

        T result;
        try
        {
          using var filestream = new FileStream(backupPath, FileMode.Open, FileAccess.Read);
          result = await MessagePackSerializer.DeserializeAsync<T>(filestream, _mpacOptions, cancellationToken);
        }
        catch (MessagePackSerializationException backupEx)
        {
          var backupMessage = backupEx.InnerException == null ? backupEx.Message : backupEx.Message + " " + backupEx.InnerException.Message;
          _logger.LogWarning("Failed to deserialize backup '{File}': {Error}", backupPath, backupMessage);
          throw;
        }

        // Copies the readable backup over the corrupt file so later reads succeed without the
        // fallback; the value returned is the one read from the backup.
        File.Copy(backupPath, targetPath, overwrite: true);
        _logger.LogInformation("'{File}' restored from backup.", targetPath);

        return result;
      }
    }

    internal async Task<uint> AddAsync(object value, CancellationToken cancellationToken = default)
    {
      // Null is stored as the empty string, so null and "" share one id.
      var objectValue = value == null ? string.Empty : value;
      var data = _data.Data;
      // A null forward map means the block was deactivated; writes are rejected instead of
      // reactivating the block implicitly.
      if (data == null)
      {
        _logger.LogError("Object block {Path} AddAsync called while Inactive - Dataset must activate the block before writing.", _path);
        throw new InvalidOperationException($"Cannot AddAsync on Inactive ObjectBlock '{_path}'");
      }

      // Lookup without the semaphore first. The check is repeated under the semaphore so that two callers
      // adding the same value get the same key.
      uint key;
      // Locking the dictionary keeps this read from running while the slow path's Add is changing
      // it.
      lock (data)
      {
        if (data.TryGetValue(objectValue, out key))
        {
          return key;
        }
      }

      await _semaphore.WaitAsync(cancellationToken);
      try
      {
        // Re-read after the wait, because Deactivate may have cleared the map while this call was
        // queued.
        data = _data.Data;
        if (data == null)
        {
          _logger.LogError("Object block {Path} AddAsync called while Inactive - Dataset must activate the block before writing.", _path);
          throw new InvalidOperationException($"Cannot AddAsync on Inactive ObjectBlock '{_path}'");
        }

        if (data.TryGetValue(objectValue, out key))
        {
          return key;
        }

        // Ids are dense and start at 1, so with three entries the next value gets 4 and 0 is never
        // issued. Values compare by default object equality, so a boxed int 1 and a double 1.0 get
        // different ids.
        var newKey = (uint)(data.Count + 1);
        lock (data) { data.Add(objectValue, newKey); }
        _objectValueLookup!.TryAdd(newKey, objectValue);
        // Picked up by the write loop within about 30 seconds.
        _writeRequired = true;

        return newKey;
      }
      finally { _ = _semaphore.Release(); }
    }

    internal object Get(uint key)
    {
      // Copied to a local so a concurrent Deactivate nulling the field cannot change this lookup
      // midway.
      var lookup = _objectValueLookup;
      if (lookup == null)
      {
        // Blocks the caller on file I/O; after Deactivate, the first Get rereads the whole file.
        HydrateReverseAsync().GetAwaiter().GetResult();
        lookup = _objectValueLookup;
      }
      if (lookup != null && lookup.TryGetValue(key, out var value)) return value;
      // An unknown id, or a block whose file is missing, yields a placeholder string containing
      // the id instead of throwing.
      return $"e0-{key}";
    }

    internal void Delete()
    {
      // Nothing is deleted or cancelled when the main file is absent.
      if (File.Exists(_path))
      {
        _semaphore.Wait();
        try
        {
          // Cancelled under the semaphore so no write is running while the files are removed.
          _writeLoop.Cancel();
          File.Delete(_path);
          if (File.Exists(_tempPath))
            File.Delete(_tempPath);
          var bak = _path + ".bak";
          if (File.Exists(bak))
            File.Delete(bak);
        }
        finally { _ = _semaphore.Release(); }
      }
    }
  }
}
