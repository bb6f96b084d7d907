/*
 * Stores one hour of time-value-quality samples for one partition of tag ids in a binary data
 * file, with side files for the latest value per tag and for samples that arrive late. Callers
 * queue samples in memory through AddTVQ and AddLateTVQ. A background loop, started by the
 * constructor or ActivateAsync, runs WriteAsync every 30 seconds to append fixed-size records to
 * the data file and the .late file. After two flushes that had data, or whenever a .late file
 * exists, IndexAsync rewrites the data file so each tag's records sit in one contiguous run listed
 * in an index after the header, with late records merged in. GetTVQs combines the indexed run, the
 * appended tail and the in-memory queue. One SemaphoreSlim serialises flushes, indexing, range
 * reads and deletion.
 */
using MessagePack;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Collections.Concurrent;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text;
using Selravo.Storage.Domain;
using Selravo.Storage.Resources;

namespace Selravo.Storage;

internal class Block
{
    private const string Component = "Block";

    readonly ILogger _logger;

    /// <summary>
    /// Used for every read and write of the .last dictionary, so both sides use the same LZ4
    /// block-array compression.
    /// </summary>
    static readonly MessagePackSerializerOptions _mpacOptions = MessagePackSerializerOptions.Standard.WithCompression(MessagePackCompression.Lz4BlockArray);

    /// <summary>
    /// One appended, not yet indexed record: a 2-byte partition-local id, 4-byte microseconds since
    /// block start, 8-byte value and 1-byte quality, 15 bytes with Pack = 1. The field order must
    /// match the BinaryWriter calls in WriteAsync and WriteLateAsync, because GetTVQDataFromBytes
    /// reinterprets raw bytes as this struct.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct TVQData
    {
        internal ushort id { get; set; }
        internal uint timestamp { get; set; }
        internal double value { get; set; }
        internal byte quality { get; set; }
    }

    /// <summary>
    /// One record inside a tag's indexed run: the same fields without the id, 13 bytes, because the
    /// index entry already names the tag.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct IndexedTVQData
    {
        internal uint timestamp { get; set; }
        internal double value { get; set; }
        internal byte quality { get; set; }
    }

    /// <summary>
    /// The header is version (2) + start as DateTime.ToBinary (8) + partition size (2) + partition
    /// index (2) + index byte length (4) = 18 bytes. The two record lengths must equal the packed
    /// sizes of the structs above.
    /// </summary>
    const uint _headerLength = 18;
    const uint _tvqLength = 15;
    const uint _indexedTVQLength = 13;

    string _tempPath;
    string _path;

    ushort _blockVersion;
    DateTime _blockStart;
    ushort _blockPartitionSize;
    ushort _blockPartitionIndex;

    /// <summary>
    /// Maps a global tag id to (offset of its run within the indexed region, byte length of the
    /// run), and _indexedDataLength is the sum of all run lengths. With 6 index bytes per key,
    /// these fields locate where the appended tail starts, so they must change together with every
    /// rewrite of the file.
    /// </summary>
    Dictionary<uint, Tuple<uint, uint>> _indexedDataTags = [];
    uint _indexedDataLength;

    /// <summary>
    /// Samples queued by AddTVQ and drained to the data file by WriteAsync. Reads also scan a
    /// snapshot of this queue, so a sample is visible before it is flushed.
    /// </summary>
    ConcurrentQueue<TVQData> _buffer = [];

    readonly bool _active;
    /// <summary>
    /// A cancelled source marks the block inactive and stops WriteLoop. ActivateAsync replaces it
    /// with a new source, because a cancelled one cannot be reset.
    /// </summary>
    CancellationTokenSource _writeLoop = new();

    /// <summary>
    /// With a capacity of 1 this is a non-reentrant lock, so code that already holds it calls
    /// private helpers such as GetTVQsCore directly instead of the locking entry points.
    /// </summary>
    SemaphoreSlim _semaphore = new(1, 1);

    /// <summary>
    /// Counts flushes that found queued data since the last index; WriteAsync indexes once the
    /// count exceeds 1.
    /// </summary>
    ushort _writeCounter = 0;

    // Last .last file support
    string _lastPath;
    /// <summary>
    /// The .last file is written here first and then moved over _lastPath, so the file is replaced
    /// whole.
    /// </summary>
    string _lastTempPath;
    /// <summary>
    /// Latest sample per global tag id. AddTVQ sets an entry without comparing timestamps, a
    /// late-data merge sets it only when newer, and a load or rebuild replaces the whole
    /// dictionary.
    /// </summary>
    ConcurrentDictionary<uint, BaseTVQ> _tagLast = [];
    /// <summary>
    /// Marked volatile because GetLastAsync and LoadLastAsync read the flag outside the semaphore
    /// as a fast check before locking.
    /// </summary>
    volatile bool _lastLoaded;

    // Late data support
    string _latePath;
    string _lateTempPath;
    /// <summary>
    /// Late samples wait here until WriteLateAsync appends them to the .late file. GetTVQs does not
    /// scan this queue, so they are only readable after IndexAsync merges them into the data file.
    /// </summary>
    ConcurrentQueue<TVQData> _lateBuffer = [];

    /// <summary>
    /// Opens a block file. When the block file does not exist a new file with a header is created at the path.
    /// The header of the block file is validated against the file name.
    /// </summary>
    internal Block(string path, ILogger logger, bool active = true)
    {
        _path = path;
        _logger = logger;
        _active = active;

        FileInfo fileInfo = new FileInfo(_path);

        // Block start and partition index come only from the file name. The part before the first
        // dot, with ":00" added, is parsed as the start and marked UTC, and the second part is the
        // partition index. A name with fewer than two dot-separated parts, or with parts that do
        // not parse, throws here.
        string[] split = fileInfo.Name.Split('.');

        DateTime start = DateTime.SpecifyKind(DateTime.Parse(split[0] + ":00"), DateTimeKind.Utc);
        // Partition size is fixed. AddTVQ and AddLateTVQ also use 20000 when mapping ids, and the
        // header check below rejects a file stored with any other size.
        ushort partitionSize = 20000;
        ushort partitionIndex = Convert.ToUInt16(split[1]);	

        // Side files reuse the first two name parts, so each block has its own .last, .late and
        // temp files in the same directory.
        _tempPath = Path.Combine(fileInfo.Directory.FullName, $"{split[0]}.{split[1]}.data.temp");
        _lastPath = Path.Combine(fileInfo.Directory.FullName, $"{split[0]}.{split[1]}.last");
        _lastTempPath = Path.Combine(fileInfo.Directory.FullName, $"{split[0]}.{split[1]}.last.temp");
        _latePath = Path.Combine(fileInfo.Directory.FullName, $"{split[0]}.{split[1]}.late");
        _lateTempPath = Path.Combine(fileInfo.Directory.FullName, $"{split[0]}.{split[1]}.late.temp");

        // A new file gets a header with an empty index, and a .last file holding an empty
        // dictionary with _lastLoaded set, so no load or rebuild is attempted for it.
        if (!File.Exists(_path))
        {
            using(FileStream writeStream = File.Open(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                _blockVersion = 1;
                _blockStart = start;
                _blockPartitionSize = partitionSize;
                _blockPartitionIndex = partitionIndex;

                WriteHeader(writeStream);
            }

            // Write .last file for new block
            using (FileStream fileStream = new(_lastPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                MessagePackSerializer.Serialize(fileStream, _tagLast, _mpacOptions);
                fileStream.Flush();
                _lastLoaded = true;
            }
        }

        // The header is read back from disk even for a file just created, which also fills
        // _indexedDataTags and _indexedDataLength from the stored index.
        using (FileStream writeStream = File.Open(_path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
        {
            GetHeader(writeStream);

            // Each stored header field must match what the file name implies. On a mismatch the
            // error is logged and construction fails with a BlockException.
            if (_blockStart != start)
            {
                BlockException exception = new(new ResourceManager(typeof(ExceptionMessages)).GetString("BlockInvalidStart"), _path, _blockStart);

                _logger.LogError("{Component} {Error}", Component, exception.Message);

                throw exception;
            }

            if (_blockPartitionSize != partitionSize)
            {
                BlockException exception = new(new ResourceManager(typeof(ExceptionMessages)).GetString("BlockInvalidPartitionSize"), _path, _blockPartitionSize);

                _logger.LogError("{Component} {Error}", Component, exception.Message);

                throw exception;
            }

            if (_blockPartitionIndex != partitionIndex)
            {
                BlockException exception = new(new ResourceManager(typeof(ExceptionMessages)).GetString("BlockInvalidPartitionIndex"), _path, _blockPartitionIndex);

                _logger.LogError("{Component} {Error}", Component, exception.Message);

                throw exception;
            }
        }

        // An active block loads the last values synchronously, blocking the calling thread, then
        // starts the flush loop on the thread pool. An inactive block only cancels its token, so
        // IsActive reads false until ActivateAsync.
        if (active)
        {
            LoadLastAsync().GetAwaiter().GetResult();

            _ = Task.Run(() => { return WriteLoop(_writeLoop.Token); });
        }
        else
        {
            _writeLoop.Cancel();
        }
    }

    internal DateTime Start => _blockStart;
    /// <summary>
    /// A block spans exactly one hour, and GetTVQsCore clamps query offsets to this range.
    /// </summary>
    internal DateTime End => _blockStart.AddHours(1);

    internal ushort Partition => _blockPartitionIndex;

    internal bool IsActive => _writeLoop.IsCancellationRequested == false;

    /// <summary>
    /// True while late samples are queued or while a .late file is still on disk, waiting for
    /// IndexAsync to merge and delete it.
    /// </summary>
    internal bool HasLateData => _lateBuffer.Count > 0 || File.Exists(_latePath);

    /// <summary>
    /// Double-checked loading: the flag is tested before and after taking the semaphore, so
    /// concurrent callers load once and later callers return without locking.
    /// </summary>
    private async Task LoadLastAsync()
    {
        if (_lastLoaded == true)
        {
            return;
        }

        await _semaphore.WaitAsync();

        try
        {
            if (_lastLoaded == true)
            {
                return;
            }

            if (File.Exists(_lastPath) == true)
            {
                try
                {
                    using (FileStream fileStream = new(_lastPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // The file holds a plain Dictionary, which is copied into a
                        // ConcurrentDictionary because AddTVQ writes to _tagLast from other
                        // threads.
                        Dictionary<uint, BaseTVQ> deserialized = await MessagePackSerializer.DeserializeAsync<Dictionary<uint, BaseTVQ>>(fileStream, _mpacOptions);
                        _tagLast = new ConcurrentDictionary<uint, BaseTVQ>(deserialized);
                        _lastLoaded = true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("{Component} failed to deserialize .last file {Path}: {Error}", Component, _lastPath, ex.Message);
                    // Fall through to rebuild
                    await RebuildLastFromDataAsync();
                }
            }
            else
            {
                // No .last file exists - rebuild from .data
                await RebuildLastFromDataAsync();
            }
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Always writes from position 0 and leaves the stream open, so IndexAsync can continue with
    /// the index right after the 18 header bytes. pointerLength is the byte length of the index
    /// that follows (6 per tag); the default 0 suits a new file with no index.
    /// </summary>
    private void WriteHeader(FileStream writeStream, uint pointerLength = 0)
    {
        writeStream.Seek(0, SeekOrigin.Begin);

        using (BinaryWriter writer = new(writeStream, Encoding.Default, true))
        {
            writer.Write(_blockVersion);
            writer.Write(_blockStart.ToBinary());
            writer.Write(_blockPartitionSize);
            writer.Write(_blockPartitionIndex);
            writer.Write(pointerLength);
        }

        writeStream.Flush();
    }

    /// <summary>
    /// Each pass flushes first and then waits 30 seconds, so the first flush happens right after
    /// start. Ordinary failures are logged and retried on the next pass. Cancellation, whether
    /// raised in WriteAsync or by the delay, ends the loop quietly.
    /// </summary>
    private async Task WriteLoop(CancellationToken cancellationToken)
    {
        try
        {
            while (cancellationToken.IsCancellationRequested == false)
            {
                try
                {
                    await WriteAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("{Component} write failed for {Path}: {Error}", Component, _path, ex.Message);
                }

                await Task.Delay(TimeSpan.FromMilliseconds(30000), cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("{Component} {Path} write loop cancelled", Component, _path);
            return;
        }
    }

    internal async Task WriteAsync(CancellationToken cancellationToken = default)
    {
        // The queues are peeked without the lock so an idle pass skips locking. A sample queued
        // just after this check waits for the next pass.
        if (_buffer.TryPeek(out _) == true || _lateBuffer.TryPeek(out _) == true)
        {
            await _semaphore.WaitAsync(cancellationToken);

            try
            {
                // Records are appended after the indexed region in the 15-byte TVQData order, with
                // ids still partition-local. The loop drains every sample queued, including any
                // added while it runs.
                if (_buffer.TryPeek(out _) == true)
                {
                    using (FileStream writeStream = File.Open(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    {
                        using (BinaryWriter writer = new(writeStream, Encoding.Default, true))
                        {
                            while (_buffer.TryDequeue(out TVQData tvq) == true)
                            {
                                writer.Write(tvq.id);
                                writer.Write(tvq.timestamp);
                                writer.Write(tvq.value);
                                writer.Write(tvq.quality);
                            }
                        }

                        await writeStream.FlushAsync(cancellationToken);
                    }

                    // Write .last file after .data (crash order: data first, then .last can be rebuilt)
                    await WriteLastAsync();
                }

                // Write late buffer to .late file
                await WriteLateAsync(cancellationToken);

                // Counts every locked flush, including one that wrote only late data.
                _writeCounter++;
            }
            finally
            {
                _semaphore.Release();
            }
        }

        // The lock is released and taken again between flush and index, so a reader can run in
        // between. With the 30-second loop, a block that keeps receiving data is indexed about
        // once a minute, and a pending .late file is indexed on every pass even without new data.
        if (_writeCounter > 1 || File.Exists(_latePath))
        {
            await _semaphore.WaitAsync(cancellationToken);

            try
            {
                await IndexAsync(cancellationToken);

                _writeCounter = 0;
            }
            finally
            {
                _semaphore.Release();
            }
        }
    }

    /// <summary>
    /// Serialises a snapshot of _tagLast to the temp file and moves it over .last, so a reader sees
    /// either the old or the new complete file. Errors are logged, not thrown: after a one-second
    /// pause any temp file is removed, and callers carry on as if the write had succeeded.
    /// </summary>
    private async Task WriteLastAsync()
    {
        try
        {
            using (FileStream fileStream = new(_lastTempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // ToArray takes a point-in-time copy, so concurrent AddTVQ updates do not change
                // the dictionary while it is being serialised.
                await MessagePackSerializer.SerializeAsync(fileStream, new ConcurrentDictionary<uint, BaseTVQ>(_tagLast.ToArray()), _mpacOptions);
                await fileStream.FlushAsync();
            }

            File.Move(_lastTempPath, _lastPath, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("{Component} failed to write file {Path}: {Error}", Component, _lastPath, ex.Message);
            await Task.Delay(1000);

            try
            {
                if (File.Exists(_lastTempPath) == true)
                {
                    File.Delete(_lastTempPath);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Appends queued late samples in the same 15-byte layout as the data file tail. With an empty
    /// queue it does nothing, so no empty .late file is created here.
    /// </summary>
    private async Task WriteLateAsync(CancellationToken cancellationToken = default)
    {
        if (_lateBuffer.TryPeek(out _) == true)
        {
            using (FileStream writeStream = File.Open(_latePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                using (BinaryWriter writer = new(writeStream, Encoding.Default, true))
                {
                    while (_lateBuffer.TryDequeue(out TVQData tvq) == true)
                    {
                        writer.Write(tvq.id);
                        writer.Write(tvq.timestamp);
                        writer.Write(tvq.value);
                        writer.Write(tvq.quality);
                    }
                }

                await writeStream.FlushAsync(cancellationToken);
            }
        }
    }

    /// <summary>
    /// Reads the 18-byte header, then the index whose byte length is the header's last field. Run
    /// offsets are not stored on disk; they are the running sum of lengths in index order, so
    /// entries of 39 and 26 bytes give offsets 0 and 39 and an indexed length of 65. The method
    /// adds to _indexedDataLength rather than resetting it, so it expects the index fields to start
    /// empty, as they do in the constructor.
    /// </summary>
    private void GetHeader(FileStream readStream)
    {
        byte[] buffer = new byte[_headerLength];

        readStream.Read(buffer, 0, buffer.Length);

        _blockVersion = BitConverter.ToUInt16(buffer, 0);
        _blockStart = DateTime.FromBinary(BitConverter.ToInt64(buffer, 2));
        _blockPartitionSize = BitConverter.ToUInt16(buffer, 10);
        _blockPartitionIndex = BitConverter.ToUInt16(buffer, 12);

        byte[] indexBytes = new byte[BitConverter.ToUInt32(buffer, 14)];

        readStream.Read(indexBytes, 0, indexBytes.Length);

        for (int i = 0; i < indexBytes.Length; i += 6)
        {
            ushort localTagId = BitConverter.ToUInt16(indexBytes, i);
            uint length = BitConverter.ToUInt32(indexBytes, i + 2);

            // Index entries hold partition-local ids. The global id adds partition index times
            // partition size, so local 5 in partition 2 becomes 5 + 2 * 20000 = 40005.
            uint tagId = localTagId + (uint)_blockPartitionIndex * (uint)_blockPartitionSize;
            Tuple<uint, uint> lenOff = new(_indexedDataLength, length);

            _indexedDataTags[tagId] = lenOff;

            _indexedDataLength += length;
        }
    }

    /// <summary>
    /// Queues an on-time sample and makes it the tag's latest value at once, so GetLastAsync
    /// reflects it before it reaches disk.
    /// </summary>
    internal void AddTVQ(uint id, BaseTVQ tvq)
    {
        // The id becomes partition-local and the time becomes whole microseconds since block start
        // (601.5 seconds after start gives 601,500,000). A null value is stored as
        // double.MinValue.
        TVQData tvqData = new()
        {
            id = (ushort)(id - (_blockPartitionIndex * 20000)),
            timestamp = (uint)((decimal)(tvq.Timestamp - _blockStart).TotalMilliseconds * 1000),
            value = tvq.Value == null ? double.MinValue : tvq.Value!.Value,
            quality = tvq.Quality
        };

        _buffer.Enqueue(tvqData);
        _tagLast[id] = tvq;
    }

    /// <summary>
    /// Uses the same encoding as AddTVQ, but late samples leave _tagLast alone; IndexAsync updates
    /// the latest value later, and only if a merged sample is newer.
    /// </summary>
    internal void AddLateTVQ(uint id, BaseTVQ tvq)
    {
        TVQData tvqData = new()
        {
            id = (ushort)(id - (_blockPartitionIndex * 20000)),
            timestamp = (uint)((decimal)(tvq.Timestamp - _blockStart).TotalMilliseconds * 1000),
            value = tvq.Value == null ? double.MinValue : tvq.Value!.Value,
            quality = tvq.Quality
        };

        _lateBuffer.Enqueue(tvqData);
    }

    /// <summary>
    /// Rebuilds the whole data file. Existing runs and the appended tail are grouped per local tag
    /// id, and late records are merged into the tags that have any. The file is then rewritten as
    /// header, index and contiguous runs. The caller must hold the semaphore, because the file and
    /// the index fields change together. With neither a tail nor a non-empty .late file, the
    /// grouping stays empty and the file is left as it is.
    /// </summary>
    private async Task IndexAsync(CancellationToken cancellationToken = default)
    {
        Dictionary<ushort, List<IndexedTVQData>> indexedDataPointers = [];
        Dictionary<ushort, List<IndexedTVQData>> lateDataPointers = [];

        bool lateFileExists = File.Exists(_latePath);
        bool lastUpdated = false;

        using (FileStream readStream = File.Open(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            // The tail starts after header + 6 bytes per tag + indexed run bytes; everything past
            // that was appended by WriteAsync since the last rewrite.
            int indexLength = _indexedDataTags.Keys.Count * 6;
            long unindexedLength = readStream.Length - (_headerLength + indexLength + _indexedDataLength);

            if (unindexedLength > 0 || lateFileExists)
            {
                _logger.LogDebug("{Component} {Block} indexing {TagCount} tags ...", Component, _path, _indexedDataTags.Keys.Count);

                readStream.Seek(_headerLength + indexLength, SeekOrigin.Begin);

                // Runs are read in ascending offset order because the stream is read sequentially
                // from the start of the indexed region, with no seek between tags.
                foreach (uint tag in _indexedDataTags.OrderBy(kvp => kvp.Value.Item1).Select(kvp => kvp.Key))
                {
                    ushort localTagId = (ushort)(tag - (_blockPartitionSize * _blockPartitionIndex));
                    uint tagLength = _indexedDataTags[tag].Item2;

                    // A rented array can be longer than requested, so only tagLength bytes are
                    // parsed, one 13-byte record per step.
                    byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent((int)tagLength);

                    try
                    {
                        await readStream.ReadAsync(buffer, 0, (int)tagLength, cancellationToken);

                        for (uint i = 0; i < tagLength; i += _indexedTVQLength)
                        {
                            IndexedTVQData tvq = GetIndexedTVQDataFromBytes(buffer, i);

                            if (indexedDataPointers.ContainsKey(localTagId) == false)
                            {
                                indexedDataPointers.Add(localTagId, []);
                            }

                            indexedDataPointers[localTagId].Add(new IndexedTVQData { timestamp = tvq.timestamp, value = tvq.value, quality = tvq.quality });
                        }
                    }
                    finally
                    {
                        System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
                    }
                }

                // Tail records are added after the indexed ones in each tag's list, keeping file
                // order. The merge below treats that order as ascending in time.
                if (unindexedLength > 0)
                {
                    byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent((int)unindexedLength);

                    try
                    {
                        await readStream.ReadAsync(buffer, 0, (int)unindexedLength, cancellationToken);

                        // Each 15-byte tail record carries its own local id, so records for many
                        // tags are split into their lists here.
                        for (uint i = 0; i < unindexedLength; i += _tvqLength)
                        {
                            TVQData tvq = GetTVQDataFromBytes(buffer, i);

                            if (indexedDataPointers.ContainsKey(tvq.id) == false)
                            {
                                indexedDataPointers.Add(tvq.id, []);
                            }

                            indexedDataPointers[tvq.id].Add(new IndexedTVQData { timestamp = tvq.timestamp, value = tvq.value, quality = tvq.quality });
                        }
                    }
                    finally
                    {
                        System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
                    }
                }
            }
        }

        // Index late data if .late file exists
        if (lateFileExists == true)
        {
            FileInfo lateFileInfo = new FileInfo(_latePath);
            long lateLength = lateFileInfo.Length;

            // An empty .late file counts as absent, so it is neither merged nor deleted below.
            if (lateLength > 0)
            {
                using (FileStream readStream = File.Open(_latePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent((int)lateLength);

                    try
                    {
                        await readStream.ReadAsync(buffer, 0, (int)lateLength, cancellationToken);

                        for (uint i = 0; i < lateLength; i += _tvqLength)
                        {
                            TVQData tvq = GetTVQDataFromBytes(buffer, i);

                            if (lateDataPointers.ContainsKey(tvq.id) == false)
                            {
                                lateDataPointers.Add(tvq.id, []);
                            }

                            lateDataPointers[tvq.id].Add(new IndexedTVQData { timestamp = tvq.timestamp, value = tvq.value, quality = tvq.quality });
                        }
                    }
                    finally
                    {
                        System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
                    }
                }
            }
            else
            {
                lateFileExists = false;
            }
        }

        // Merge early and late data
        if (lateFileExists == true && lateDataPointers.Count > 0)
        {
            // Only tags with late records are merged and deduplicated; all other tags keep their
            // records exactly as read.
            foreach (KeyValuePair<ushort, List<IndexedTVQData>> kvp in lateDataPointers)
            {
                ushort localTagId = kvp.Key;
                List<IndexedTVQData> lateData = kvp.Value;

                // Sort late data by timestamp for merge
                lateData.Sort((a, b) => a.timestamp.CompareTo(b.timestamp));

                // Get early data
                if (!indexedDataPointers.TryGetValue(localTagId, out List<IndexedTVQData>? earlyData))
                {
                    earlyData = new List<IndexedTVQData>();
                }

                // Merge-sort with deduplication
                List<IndexedTVQData> merged = new List<IndexedTVQData>(earlyData.Count + lateData.Count);
                IEnumerator<IndexedTVQData> early = earlyData.GetEnumerator();
                IEnumerator<IndexedTVQData> late = lateData.GetEnumerator();
                bool hasEarly = early.MoveNext();
                bool hasLate = late.MoveNext();

                // Track last written value for dedup (value and quality must match)
                IndexedTVQData? lastWritten = null;

                while (hasEarly || hasLate)
                {
                    IndexedTVQData item;

                    // On equal timestamps the on-time record wins and one late record with that
                    // time is dropped. For example, early [t1, t3] and late [t2, t3] merge to t1,
                    // t2, t3, keeping the early t3.
                    if (hasEarly && (!hasLate || early.Current.timestamp <= late.Current.timestamp))
                    {
                        item = early.Current;
                        hasEarly = early.MoveNext();

                        // Skip the late item with the same timestamp
                        if (hasLate && late.Current.timestamp == item.timestamp)
                        {
                            hasLate = late.MoveNext();
                        }
                    }
                    else
                    {
                        item = late.Current;
                        hasLate = late.MoveNext();
                    }

                    // Dedup: skip if previous written value has same value AND quality
                    if (lastWritten != null &&
                        lastWritten.Value.value == item.value &&
                        lastWritten.Value.quality == item.quality)
                    {
                        // Only value and quality are compared, not time, so consecutive identical
                        // samples keep just the first: values 5, 5, 7 at three times become 5,
                        // then 7.
                        continue;
                    }

                    merged.Add(item);
                    lastWritten = item;
                }

                // Update indexedDataPointers with merged data (replaces early data)
                indexedDataPointers[localTagId] = merged;

                // Track last value per tag for last file update
                if (merged.Count > 0)
                {
                    // The merged list's final item is the tag's latest sample in this block. It
                    // replaces the _tagLast entry only when newer, so a later on-time sample
                    // already recorded by AddTVQ is kept.
                    IndexedTVQData lastItem = merged[merged.Count - 1];
                    uint tagId = localTagId + (uint)_blockPartitionIndex * (uint)_blockPartitionSize;
                    // Stored microseconds convert back to ticks by multiplying by 10, since one
                    // tick is 100 ns.
                    DateTime ts = _blockStart.AddTicks(lastItem.timestamp * 10L);
                    BaseTVQ lastTvq = new BaseTVQ(ts, lastItem.value, lastItem.quality);

                    if (!_tagLast.TryGetValue(tagId, out BaseTVQ existing) || lastTvq.Timestamp > existing.Timestamp)
                    {
                        _tagLast[tagId] = lastTvq;
                        lastUpdated = true;
                    }
                }
            }
        }

        // Skipped when nothing was read, which leaves both the file and the in-memory index
        // unchanged.
        if (indexedDataPointers.Keys.Count > 0)
        {
            uint indexLength = (uint)indexedDataPointers.Keys.Count * 6;

            // FileMode.Create truncates the file, so the header, the index and every run are
            // written again from the lists built above, with the tail now folded into the runs.
            using (FileStream writeStream = File.Open(_path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                WriteHeader(writeStream, indexLength);

                using (BinaryWriter writer = new BinaryWriter(writeStream, Encoding.Default, true))
                {
                    // The index and the runs both come from enumerating the same unchanged
                    // dictionary, so entry order matches run order; the offsets rebuilt below
                    // depend on that same order.
                    foreach (ushort localTagId in indexedDataPointers.Keys)
                    {
                        uint tagLength = (uint)(indexedDataPointers[localTagId].Count * _indexedTVQLength);

                        writer.Write(localTagId);
                        writer.Write(tagLength);
                    }

                    foreach (ushort localTagId in indexedDataPointers.Keys)
                    {
                        foreach (IndexedTVQData tvq in indexedDataPointers[localTagId])
                        {
                            writer.Write(tvq.timestamp);
                            writer.Write(tvq.value);
                            writer.Write(tvq.quality);
                        }
                    }

                    await writeStream.FlushAsync(cancellationToken);
                }
            }

            // The in-memory index is rebuilt to mirror the new file, using the same running-sum
            // offsets as GetHeader, so later reads and tail calculations line up.
            _indexedDataLength = 0;
            _indexedDataTags.Clear();

            foreach (ushort localTagId in indexedDataPointers.Keys)
            {
                uint tagLength = (uint)(indexedDataPointers[localTagId].Count * _indexedTVQLength);

                uint tagId = localTagId + (uint)_blockPartitionIndex * (uint)_blockPartitionSize;
                Tuple<uint, uint> offset = new(_indexedDataLength, tagLength);
                _indexedDataTags[tagId] = offset;
                _indexedDataLength += tagLength;
            }

            // Persist .last when late data merge updated any tag's last value
            if (lastUpdated == true)
            {
                // Here only a merge can have changed _tagLast; on-time samples were already
                // applied by AddTVQ and persisted after their flush.
                await WriteLastAsync();
            }
        }

        // Delete .late file after index
        if (lateFileExists == true)
        {
            // The .late file is removed only after its records are in the rewritten data file. A
            // failed delete is only logged, and the file left on disk triggers another IndexAsync
            // on the next WriteAsync pass.
            try
            {
                File.Delete(_latePath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("{Component} failed to delete .late file {Path}: {Error}", Component, _latePath, ex.Message);
            }
        }
    }

    /// <summary>
    /// Recomputes the latest value for each tag in the index and writes a new .last file.
    /// LoadLastAsync calls it while holding the semaphore, which is why it uses GetTVQsCore and not
    /// GetTVQs. A tag whose records are only in the unindexed tail or the queue has no index key,
    /// so it gets no entry.
    /// </summary>
    private async Task RebuildLastFromDataAsync()
    {
        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
        _logger.LogWarning("{Component} {Path} rebuilding .last file from .data", Component, _path);

        // Clear existing last data
        _tagLast = new ConcurrentDictionary<uint, BaseTVQ>();

        // Get last value for each tag in the block
        foreach (uint tagId in _indexedDataTags.Keys)
        {
            // Querying from End to End sets both offsets to 3,600,000,000 microseconds, so every
            // record becomes the boundary in turn and nothing is collected as a range. The result
            // is the single record read last for the tag: after the indexed run, then the file
            // tail, then the queue.
            List<BaseTVQ> tvqs = await GetTVQsCore(tagId, End, End);
            if (tvqs.Count > 0)
            {
                _tagLast[tagId] = tvqs[0];
            }
        }

        // Write the rebuilt .last file
        await WriteLastAsync();
        // Set even if WriteLastAsync failed, since it only logs errors and _tagLast is already
        // complete in memory.
        _lastLoaded = true;

        sw.Stop();
        _logger.LogInformation("{Component} {Path} rebuilt .last file, {Count} tags in {Duration}ms", Component, _path, _tagLast.Count, sw.ElapsedMilliseconds);
    }

    /// <summary>
    /// Reactivates a deactivated block by recreating the write loop and reloading last data.
    /// Called by Dataset before reading from a deactivated block.
    /// </summary>
    internal async Task ActivateAsync()
    {
        // Only a cancelled block is restarted; calling this on an active block does nothing.
        if (_writeLoop.IsCancellationRequested == false)
        {
            return;
        }

        _writeLoop = new CancellationTokenSource();
        // The last values are loaded before the loop starts; this returns at once if they were
        // loaded earlier.
        await LoadLastAsync();

        _ = Task.Run(() => { return WriteLoop(_writeLoop.Token); });

        _logger.LogDebug("{Component} {Path} write loop started by Dataset", Component, _path);
    }

    /// <summary>
    /// Deactivates an active block by stopping the write loop.
    /// Called by Dataset after writing late data to release the block.
    /// </summary>
    internal void Deactivate()
    {
        // Don't deactivate if there's still data in the write buffer
        if (_buffer.TryPeek(out _) == true)
        {
            // Only the on-time queue prevents deactivation, and the loop keeps running so those
            // samples still get flushed.
            _logger.LogWarning("{Component} {Path} has pending data in buffer, not stopping write loop", Component, _path);
            return;
        }

        _writeLoop.Cancel();
        // Resetting the counter means flushes after the next activation count toward indexing from
        // zero.
        _writeCounter = 0;
        _logger.LogDebug("{Component} {Path} write loop stopped by Dataset", Component, _path);
    }

    /// <summary>
    /// Waits synchronously on the semaphore, so any flush, index or read in progress finishes
    /// before files are removed. If the data file is already gone nothing happens, even when side
    /// files remain.
    /// </summary>
    internal void Delete()
    {
        if (File.Exists(_path))
        {
            _semaphore.Wait();

            try
            {
                // Cancelling first stops the loop from starting another flush, which would append
                // to a recreated data file.
                _writeLoop.Cancel();
                _writeCounter = 0;

                File.Delete(_path);

                if (File.Exists(_lastPath))
                {
                    File.Delete(_lastPath);
                }

                if (File.Exists(_latePath))
                {
                    File.Delete(_latePath);
                }

                if (File.Exists(_tempPath))
                {
                    File.Delete(_tempPath);
                }

                if (File.Exists(_lastTempPath))
                {
                    File.Delete(_lastTempPath);
                }

                if (File.Exists(_lateTempPath))
                {
                    File.Delete(_lateTempPath);
                }

                if (File.Exists(_lastPath + ".bak"))
                {
                    File.Delete(_lastPath + ".bak");
                }
                // Delete legacy JSON file if present
                if (File.Exists(_lastPath + ".json"))
                {
                    File.Delete(_lastPath + ".json");
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }
    }

    /// <summary>
    /// Holds the semaphore around GetTVQsCore, so a read cannot overlap a flush or an IndexAsync
    /// rewrite.
    /// </summary>
    internal async Task<List<BaseTVQ>> GetTVQs(uint tagId, DateTime start, DateTime end)
    {
        await _semaphore.WaitAsync();

        try
        {
            return await GetTVQsCore(tagId, start, end);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Returns the tag's samples after start and before end, led by one boundary sample: the latest
    /// one at or before start, when start is not before the block. Records are scanned in three
    /// stages: the indexed run, the unindexed file tail, then a snapshot of the queue. A stage
    /// stops at its first record at or after end, so each stage is taken to be in time order.
    /// </summary>
    private async Task<List<BaseTVQ>> GetTVQsCore(uint tagId, DateTime start, DateTime end)
    {
        List<BaseTVQ> tvqs = [];
        BaseTVQ? boundary = null;
        bool processedToEnd = false;

        // Start before the block maps to 0 and start after it to the one-hour mark; end is only
        // clamped above. For a block at 10:00, start 10:15 and end 10:30 give 900,000,000 and
        // 1,800,000,000: samples at 10:10 and 10:14 leave 10:14 as the boundary, 10:20 is returned
        // after it, and 10:30 ends the scan.
        uint startOffset = start < _blockStart ? 0 : start > _blockStart.AddHours(1) ? 3600000000 : (uint)((decimal)(start - _blockStart).TotalMilliseconds * 1000);
        uint endOffset = end > _blockStart.AddHours(1) ? 3600000000 : (uint)((decimal)(end - _blockStart).TotalMilliseconds * 1000);

        using (FileStream readStream = File.Open(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            int indexLength = _indexedDataTags.Count * 6;

            uint dataOffset = 0;
            uint indexedTagLength = 0;

            // A tag with no index entry gets a zero-length run, so the first stage parses nothing
            // and the result comes from the tail and the queue.
            if (_indexedDataTags.ContainsKey(tagId))
            {
                Tuple<uint, uint> lenOff = _indexedDataTags[tagId];
                dataOffset = lenOff.Item1;
                indexedTagLength = lenOff.Item2;
            }

            // The run begins after the header, the index (6 bytes per tag) and the runs stored
            // before it.
            readStream.Seek(_headerLength + indexLength + dataOffset, SeekOrigin.Begin);

            byte[] indexedDataBuffer = System.Buffers.ArrayPool<byte>.Shared.Rent((int)indexedTagLength);

            try
            {
                // The rented array may be longer than the run, so this read can go past it. Only
                // indexedTagLength bytes are parsed, and the tail stage seeks explicitly instead
                // of relying on the stream position.
                await readStream.ReadAsync(indexedDataBuffer);

                for (uint i = 0; i < indexedTagLength; i += _indexedTVQLength)
                {
                    IndexedTVQData tvqData = GetIndexedTVQDataFromBytes(indexedDataBuffer, i);

                    // Records at or before start keep replacing the boundary and are not returned
                    // themselves. When start precedes the block there is no boundary, and records
                    // from offset 0 are returned.
                    if (tvqData.timestamp <= startOffset && _blockStart <= start)
                    {
                        DateTime timestamp = _blockStart.AddTicks(tvqData.timestamp * 10L);
                        boundary = new BaseTVQ(timestamp, tvqData.value, tvqData.quality);

                        continue;
                    }
                    else if (tvqs.Count == 0 && boundary != null)
                    {
                        // The boundary is added only while the result is empty, so it is inserted
                        // once, ahead of the first record past start.
                        tvqs.Add(boundary.Value);
                    }

                    if (tvqData.timestamp < endOffset)
                    {
                        DateTime timestamp = _blockStart.AddTicks(tvqData.timestamp * 10L);
                        tvqs.Add(new BaseTVQ(timestamp, tvqData.value, tvqData.quality));
                    }
                    else
                    {
                        // Reaching end in the indexed run skips the tail and the queue entirely.
                        processedToEnd = true;

                        break;
                    }
                }
            }
            finally
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(indexedDataBuffer, true);
            }

            // Every byte past the indexed region is tail data appended by WriteAsync since the
            // last IndexAsync.
            int unindexedDataLength = (int)(readStream.Length - (_headerLength + indexLength + _indexedDataLength));

            if (processedToEnd == false && unindexedDataLength > 0)
            {
                readStream.Seek(_headerLength + indexLength + _indexedDataLength, SeekOrigin.Begin);

                byte[] unindexedDataBuffer = System.Buffers.ArrayPool<byte>.Shared.Rent(unindexedDataLength);

                try
                {
                    // The buffer is sized to the tail, so one read normally covers it. The loop
                    // still continues until a read returns nothing or end is reached.
                    while (processedToEnd == false)
                    {
                        int bytesRead = await readStream.ReadAsync(unindexedDataBuffer, 0, unindexedDataLength);

                        if (bytesRead <= 0)
                        {
                            break;
                        }

                        for (uint i = 0; i < bytesRead; i += _tvqLength)
                        {
                            TVQData tvqData = GetTVQDataFromBytes(unindexedDataBuffer, i);

                            // Tail records hold local ids, so the global id is rebuilt before
                            // comparing it with tagId.
                            if ((_blockPartitionIndex * _blockPartitionSize) + tvqData.id == tagId)
                            {
                                if (tvqData.timestamp <= startOffset && _blockStart <= start)
                                {
                                    DateTime timestamp = _blockStart.AddTicks(tvqData.timestamp * 10L);
                                    boundary = new BaseTVQ(timestamp, tvqData.value, tvqData.quality);

                                    continue;
                                }
                                else if (tvqs.Count == 0 && boundary != null)
                                {
                                    tvqs.Add(boundary.Value);
                                }

                                if (tvqData.timestamp < endOffset)
                                {
                                    DateTime timestamp = _blockStart.AddTicks(tvqData.timestamp * 10L);
                                    tvqs.Add(new BaseTVQ(timestamp, tvqData.value, tvqData.quality));
                                }
                                else
                                {
                                    processedToEnd = true;

                                    break;
                                }
                            }
                        }
                    }
                }
                finally
                {
                    System.Buffers.ArrayPool<byte>.Shared.Return(unindexedDataBuffer, true);
                }
            }
        }

        // The queue is copied to an array first, so a concurrent AddTVQ does not disturb the scan.
        if (processedToEnd == false && _buffer.Count > 0)
        {
            TVQData[] unindexedDataBuffer = [.. _buffer];

            foreach (TVQData tvqData in unindexedDataBuffer)
            {
                if ((_blockPartitionIndex * _blockPartitionSize) + tvqData.id == tagId)
                {
                    if (tvqData.timestamp <= startOffset && _blockStart <= start)
                    {
                        DateTime timestamp = _blockStart.AddTicks(tvqData.timestamp * 10L);
                        boundary = new BaseTVQ(timestamp, tvqData.value, tvqData.quality);

                        continue;
                    }
                    else if (tvqs.Count == 0 && boundary != null)
                    {
                        tvqs.Add(boundary.Value);
                    }

                    if (tvqData.timestamp >= endOffset)
                    {
                        break;
                    }

                    DateTime tvqTimestamp = _blockStart.AddTicks(tvqData.timestamp * 10L);
                    tvqs.Add(new BaseTVQ(tvqTimestamp, tvqData.value, tvqData.quality));
                }
            }
        }

        // With nothing in range the boundary alone is returned: a query for 10:40 to 10:50 whose
        // last sample was at 10:35 returns just that sample.
        if (tvqs.Count == 0 && boundary != null)
        {
            tvqs.Add(boundary.Value);
        }

        return tvqs;
    }

    /// <summary>
    /// Loads the .last data on first use for a block constructed inactive, then reads the in-memory
    /// dictionary without the semaphore. Returns null when the tag has no recorded or rebuilt
    /// sample in this block.
    /// </summary>
    internal async Task<BaseTVQ?> GetLastAsync(uint tagId)
    {
        if (!_lastLoaded)
        {
            await LoadLastAsync();
        }

        if (_tagLast.TryGetValue(tagId, out BaseTVQ tvq))
        {
            return tvq;
        }

        return null;
    }

    /// <summary>
    /// Pins the array and casts the pointer to reinterpret 15 bytes at offset as a TVQData. The
    /// packed sequential layout lines the fields up with the order the writers emit them. The
    /// caller must keep offset plus 15 within the bytes being parsed.
    /// </summary>
    private static TVQData GetTVQDataFromBytes(byte[] bytes, long offset)
    {
        unsafe
        {
            fixed (byte* p = &bytes[offset])
            {
                return *((TVQData*)p);
            }
        }
    }

    /// <summary>
    /// Reads the 13-byte indexed record layout the same way; the caller must keep offset plus 13
    /// within the parsed bytes.
    /// </summary>
    private static IndexedTVQData GetIndexedTVQDataFromBytes(byte[] bytes, long offset)
    {
        unsafe
        {
            fixed (byte* p = &bytes[offset])
            {
                return *((IndexedTVQData*)p);
            }
        }
    }
}
