/*
 * Talks to a historian server over HTTP and SignalR: it reads and writes datasets, tags and
 * time-stamped values, and it receives pushed values for subscribed tags. Outgoing values and tag
 * info are held in memory first, and background loops send them in chunks. InitAsync must run
 * first. It restores any store-and-forward files, starts a loop that spawns one send loop per
 * buffered dataset, starts a loop that sends tag info, and starts one tag-cache loop per dataset.
 * The live path of BufferData drops values that are unchanged from the last value seen for a tag.
 * Send loops retry failed chunks before new data, write buffers to disk when a send fails, and
 * back off through retry gates keyed by a hash of the credentials. DisposeAsync stops the hub,
 * cancels the loops and writes what is left to disk.
 */
using System.Net;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using System.Net.WebSockets;
using MessagePack;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Selravo.Core.Auth;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Historian.Shared;
using Dataset = Selravo.Historian.Shared.Dataset;

namespace Selravo.Historian.Client;

/// <summary>
/// Owns one HttpClient and one hub connection for its whole life. DisposeAsync disposes both, so an
/// instance cannot be used again after it.
/// </summary>
public class Client : IAsyncDisposable
{
    /// <summary>
    /// Supplies BaseAddress for both the HTTP client and the hub URL, and Auth for
    /// CredentialFingerprint.
    /// </summary>
    private readonly ClientConfig _clientConfig;
    /// <summary>
    /// Both PersistBufferAsync and RestoreBufferAsync use these options with LZ4 block-array
    /// compression, so files are written and read with the same settings.
    /// </summary>
    private readonly MessagePackSerializerOptions _mpacOptions = MessagePackSerializerOptions.Standard.WithCompression(MessagePackCompression.Lz4BlockArray);
    /// <summary>
    /// DisposeAsync cancels this source. Every background loop started by InitAsync, and every send
    /// loop spawned from them, runs on its token, so a single cancel stops them all.
    /// </summary>
    private readonly CancellationTokenSource _disposeCancellationTokenSource = new();
    /// <summary>
    /// Held for the whole of InitAsync, so only one caller at a time checks and updates the started
    /// flag and the dataset set.
    /// </summary>
    private readonly SemaphoreSlim _initSemaphore = new(1, 1);
    /// <summary>
    /// Ordinal comparison, so dataset names that differ only in case each get their own tag-cache
    /// loop.
    /// </summary>
    private readonly HashSet<string> _initializedDatasets = new(StringComparer.Ordinal);
    /// <summary>
    /// Used as the folder name under the store-forward path, in the component label and as the
    /// default collector id in BuildCollectorStatus.
    /// </summary>
    private readonly string _clientName;
    /// <summary>
    /// Folder for the .state and .faulted files: the given path joined with the client name, so
    /// clients that share a root keep separate files.
    /// </summary>
    private readonly string _storeForewardPath;
    private string Component = "Client";
    /// <summary>
    /// Record equality compares both strings, so List.Contains and Remove find a subscription by
    /// value rather than by reference.
    /// </summary>
    private record TagKey(string Dataset, string Tagname);
    /// <summary>
    /// Single-tag subscriptions, replayed through "Subscribe" when the hub reconnects.
    /// </summary>
    private readonly List<TagKey> _subscriptions = [];
    /// <summary>
    /// Pattern subscriptions, replayed through "SubscribeToTags" when the hub reconnects.
    /// </summary>
    private readonly List<TagKey> _tagSubscriptions = [];
    /// <summary>
    /// Receives every log line of this class, and each line carries the Component label.
    /// </summary>
    private readonly Microsoft.Extensions.Logging.ILogger _logger;

    /// <summary>
    /// Largest number of points one data POST carries. The send loop stops filling a batch once it
    /// reaches this count.
    /// </summary>
    private readonly int _sendChunk = 100000;
    /// <summary>
    /// Datasets that already have a send loop. Only the key matters: TryAdd succeeds once per
    /// dataset, and the byte is never read.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _datasets = [];
    /// <summary>
    /// Last value seen for each dataset and tag on the live path of BufferData. The next live value
    /// is compared with it to decide whether it is queued.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, TVQ>> _previous = [];
    /// <summary>
    /// Pending values per dataset, then per tag. Send loops drain the queues, PersistBufferAsync
    /// writes them to .state files, and RestoreBufferAsync fills them back in.
    /// </summary>
    private ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentQueue<TVQ>>> _buffer = [];
    /// <summary>
    /// Chunks whose send failed, per dataset. Each access goes through _failedToSendLock, except
    /// RestoreBufferAsync, which assigns the whole map from a .faulted file.
    /// </summary>
    private Dictionary<string, Dictionary<string, List<TVQ>>> _failedToSend = [];
    /// <summary>
    /// Guards _failedToSend for snapshots, takes and writes. Send loops on several datasets touch
    /// that map concurrently.
    /// </summary>
    private readonly object _failedToSendLock = new();
    /// <summary>
    /// Set by the first ConnectAsync that gets past StartAsync, so Closed, Reconnecting and
    /// Reconnected are attached once even if ConnectAsync runs again.
    /// </summary>
    private bool _stateHandlersRegistered;
    /// <summary>
    /// Serialises the reading and writing of .faulted files between RestoreBufferAsync and
    /// PersistBufferAsync.
    /// </summary>
    private readonly SemaphoreSlim _faultedSemaphor = new(1, 1);
    /// <summary>
    /// Serialises the reading and writing of .state files between RestoreBufferAsync and
    /// PersistBufferAsync.
    /// </summary>
    private readonly SemaphoreSlim _storeForwardSemaphor = new(1, 1);
    /// <summary>
    /// Set once the client-wide loops have been started. InitAsync checks it under _initSemaphore.
    /// </summary>
    private bool _clientLoopsStarted;
    /// <summary>
    /// Incremented only when the client-wide loops start, so it stays at one however often
    /// InitAsync runs. ClientLoopsStarted reads it.
    /// </summary>
    private int _clientLoopsStartedCount;
    /// <summary>
    /// Incremented once per new dataset name seen by InitAsync.
    /// </summary>
    private int _datasetLoopsStartedCount;
    /// <summary>
    /// Number of loops wrapped by RunLoopAsync that have not yet returned. RunLoopAsync changes it
    /// with Interlocked, and LoopsRunning reads it with Volatile.
    /// </summary>
    private int _loopsRunning;
    internal int ClientLoopsStarted => Volatile.Read(ref _clientLoopsStartedCount);
    internal int DatasetLoopsStarted => Volatile.Read(ref _datasetLoopsStartedCount);
    internal int LoopsRunning => Volatile.Read(ref _loopsRunning);

    /// <summary>
    /// Lists the files directly in the folder whose extension matches exactly, case-sensitively,
    /// such as ".state". It is settable, so the listing can be replaced.
    /// </summary>
    internal Func<string, string, IEnumerable<FileInfo>> EnumerateStoreForwardFiles { get; set; } =
        (string path, string extension) => new DirectoryInfo(path).GetFiles().Where(f => f.Extension == extension);
    /// <summary>
    /// Clock read by every retry gate through NewRetryGate's lambda. Replacing it also affects
    /// gates that already exist.
    /// </summary>
    internal TimeProvider Time { get; set; } = TimeProvider.System;
    /// <summary>
    /// Known tag info per dataset and tag name. MergeTags compares incoming tags with it so that
    /// unchanged tags are not sent again. It is filled by RefreshTagCacheAsync and by sends that
    /// succeed.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, Tag>> _tagCaches = [];
    /// <summary>
    /// Tag info waiting to be sent, per dataset. BufferTagInfo fills it and ProcessTagBufferAsync
    /// drains it.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentQueue<Tag>> _tagBuffers = [];
    private readonly TimeSpan _tagBufferRefreshPeriod = TimeSpan.FromMinutes(5);
    /// <summary>
    /// How long the tag loop pauses between passes that sent no full chunk, and while it waits for
    /// the cache or for the gate.
    /// </summary>
    private readonly TimeSpan _tagBufferIdlePeriod = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Most tags dequeued from one dataset's queue in a single pass of the tag loop.
    /// </summary>
    private readonly int _sendTagInfoChunk = 100000;
    /// <summary>
    /// Only one data POST runs at a time, across all dataset send loops.
    /// </summary>
    private readonly SemaphoreSlim _sendDataSemaphore = new(1, 1);
    /// <summary>
    /// Only one tag-info POST runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _sendTagInfoSemaphore = new(1, 1);
    /// <summary>
    /// How long a send loop pauses when its pass found nothing to send.
    /// </summary>
    private readonly TimeSpan _sendDatasetBufferPeriod = TimeSpan.FromSeconds(1);
    /// <summary>
    /// How often InitBufferSendingAsync looks for datasets that have no send loop. The first values
    /// of a new dataset can wait up to this long.
    /// </summary>
    private readonly TimeSpan _initBufferSendingPeriod = TimeSpan.FromSeconds(10);
    private const string faultedFileExtension = ".faulted";
    private const string storeForwardFileExtension = ".state";
    /// <summary>
    /// A send loop raises this with the new total whenever BufferCount differs from the last total
    /// any loop recorded in _bufferCount.
    /// </summary>
    public event EventHandler<long>? BufferChanged;
    private readonly bool _storeForwardEnabled;
    private bool _sendFailed = false;
    /// <summary>
    /// Set by whichever dataset's cache fill finishes first. ProcessTagBufferAsync waits on it, and
    /// after that it sends tag info for every dataset. It is volatile because one loop writes it
    /// and another reads it.
    /// </summary>
    private volatile bool _tagCacheSuccessfullyPopulated = false;
    /// <summary>
    /// Requests go through _tokenHandler before reaching the network, so each request is signed by
    /// it.
    /// </summary>
    private HttpClient _httpClient;
    /// <summary>
    /// Signs each HTTP request, and supplies the hub's access token on negotiation. DescribeFailure
    /// reads its current result.
    /// </summary>
    private readonly TokenHandler _tokenHandler;

    // Name of the connection in failure messages

    private readonly ClientConnectionName _connection;
    /// <summary>
    /// Called only when the auth mode is Host, to add the host's sign-in settings to
    /// CredentialFingerprint.
    /// </summary>
    private readonly Func<PulseHostIdentity?>? _hostIdentity;
    /// <summary>
    /// Retry gate for heartbeat status posts, shared by both StatusAsync overloads. Data, tag-info
    /// and tag-cache loops each make their own gate.
    /// </summary>
    private readonly ServerRetryGate _statusGate;

    // SignalR Client
    private readonly HubConnection _hubConnection;

    // Mark when this class initiates closing the connection

    private volatile bool _closeRequested = false;

    // Events for when the SignalR connection state changes

    public event Action<Exception?>? ConnectionClosed;
    /// <summary>
    /// Raised from the hub handlers that ConnectAsync attaches. Reconnecting fires only when the
    /// hub was built with automatic reconnect.
    /// </summary>
    public event Action<Exception?>? Reconnecting;
    public event Action? Reconnected;

    /// <summary>
    /// Reads the state straight from the hub connection, so it reports Disconnected again after
    /// DisposeAsync has stopped the hub.
    /// </summary>
    public HubConnectionState HubState => _hubConnection.State;

    /// <summary>
    /// Store and forward is on at the given path, and there is no host identity.
    /// </summary>
    public Client(ClientConfig clientConfig, string clientName, string storeForwardPath, Microsoft.Extensions.Logging.ILogger logger) :
    this(clientConfig, clientName, storeForwardPath, true, logger, null)
    { }

    /// <summary>
    /// Store and forward is on at the given path, and the host identity callback is used for
    /// Host-mode fingerprints.
    /// </summary>
    public Client(ClientConfig clientConfig, string clientName, string storeForwardPath, Microsoft.Extensions.Logging.ILogger logger, Func<PulseHostIdentity?>? hostIdentity) :
        this(clientConfig, clientName, storeForwardPath, true, logger, hostIdentity)
    { }

    /// <summary>
    /// Store and forward is off. Persist and restore return without touching the disk, and the
    /// folder path becomes just the client name.
    /// </summary>
    public Client(ClientConfig clientConfig, string clientName, Microsoft.Extensions.Logging.ILogger logger) :
    this(clientConfig, clientName, "", false, logger, null)
    { }

    /// <summary>
    /// Store and forward is off, and the host identity callback is kept for fingerprints and
    /// sign-in.
    /// </summary>
    public Client(ClientConfig clientConfig, string clientName, Microsoft.Extensions.Logging.ILogger logger, Func<PulseHostIdentity?>? hostIdentity) :
        this(clientConfig, clientName, "", false, logger, hostIdentity)
    { }

    // For plugin loaders: names the connection, so sign-in problems point
    // at configuration rather than a hard-coded service.
    public Client(ClientConfig clientConfig, string clientName, string storeForwardPath,
        Microsoft.Extensions.Logging.ILogger logger, Func<PulseHostIdentity?>? hostIdentity,
        ClientConnectionName connection) :
        this(clientConfig, clientName, storeForwardPath, true, logger, hostIdentity, connection)
    { }

    // For plugin loaders: also chooses whether a dropped connection reconnects
    // itself. A loader that retries the connection itself must pass false, or
    // the two retries compete and every one leaves a connection nothing reads.
    public Client(ClientConfig clientConfig, string clientName, string storeForwardPath,
        Microsoft.Extensions.Logging.ILogger logger, Func<PulseHostIdentity?>? hostIdentity,
        ClientConnectionName connection, bool automaticReconnect) :
        this(clientConfig, clientName, storeForwardPath, true, logger, hostIdentity, connection,
            automaticReconnect)
    { }

    /// <summary>
    /// Store and forward is off, and there is a named connection for failure messages.
    /// </summary>
    public Client(ClientConfig clientConfig, string clientName, Microsoft.Extensions.Logging.ILogger logger,
        Func<PulseHostIdentity?>? hostIdentity, ClientConnectionName connection) :
        this(clientConfig, clientName, "", false, logger, hostIdentity, connection)
    { }

    /// <summary>
    /// Every public constructor ends here. connection stays null when a public overload gives none,
    /// and automaticReconnect defaults to true.
    /// </summary>
    private Client(ClientConfig clientConfig, string clientName, string storeForwardPath,
        bool storeForwardEnabled, Microsoft.Extensions.Logging.ILogger logger,
        Func<PulseHostIdentity?>? hostIdentity,
        ClientConnectionName? connection = null,
        bool automaticReconnect = true)
    {
        _clientConfig = clientConfig;
        _clientName = clientName;
        _storeForwardEnabled = storeForwardEnabled;
        // Combining with an empty storeForwardPath yields the client name alone, a path relative
        // to the working directory.
        _storeForewardPath = Path.Combine(storeForwardPath, _clientName.ToString());
        _logger = logger;
        Component = "Client " + _clientName;
        // When no connection is named, the component label, such as "Client line1", names it in
        // failure messages.
        _connection = connection ?? new ClientConnectionName(Component);
        _hostIdentity = hostIdentity;

        // Sign-in
        _tokenHandler = new TokenHandler(clientConfig, logger, Component, hostIdentity, connection);
        // Made after _clientConfig and _hostIdentity are assigned, since the gate's fingerprint
        // callback reads both.
        _statusGate = NewRetryGate();

        var innerHandler = new HttpClientHandler();

        // The token handler wraps a plain HttpClientHandler, so each request is signed first and
        // then sent.
        _tokenHandler.InnerHandler = innerHandler;
        // Each request is cut off after 30 seconds. A relative path is resolved against
        // BaseAddress, which keeps a base path only when the address ends with '/'.
        _httpClient = new HttpClient(_tokenHandler)
        {
            BaseAddress = new Uri(_clientConfig.BaseAddress),
            Timeout = TimeSpan.FromSeconds(30)
        };

        var hubUrl = new Uri(new Uri(_clientConfig.BaseAddress), "api/subscribe");
        _hubConnection = CreateHubConnection(hubUrl.ToString(), automaticReconnect);
    }

    /// <summary>
    /// Builds the SignalR connection, signing it in the way the rest of this
    /// class signs its calls in.
    /// </summary>
    /// <remarks>
    /// <para>SignalR asks for a token when it negotiates the connection rather
    /// than for each call, so it asks the same token handler that signs the
    /// HTTP requests.</para>
    /// </remarks>
    /// <param name="hubUrl">Where the historian publishes.</param>
    /// <param name="automaticReconnect">Whether a dropped connection reconnects itself.</param>
    private HubConnection CreateHubConnection(string hubUrl, bool automaticReconnect)
    {
        // The token provider asks the same handler that signs HTTP calls each time the hub
        // negotiates. If the server sends nothing for 30 seconds, the connection counts as lost.
        var builder = new HubConnectionBuilder()
            .WithUrl(hubUrl, options =>
                options.AccessTokenProvider = async () => await _tokenHandler.GetTokenAsync())
            .WithServerTimeout(TimeSpan.FromSeconds(30));

        // Without automatic reconnect, a lost connection just closes and raises ConnectionClosed,
        // so whoever owns the client must reconnect it.
        if (automaticReconnect)
        {
            // Uses the SignalR library's default reconnect schedule, which gives up after a few
            // attempts.
            builder = builder.WithAutomaticReconnect();
        }

        // The connection is built but not started. ConnectAsync starts it.
        return builder.Build();
    }

    // Start buffer management

    public async Task InitAsync(string datasetName, CancellationToken cancellationToken)
    {
        // Serialise init so concurrent callers cannot both pass the checks.

        await _initSemaphore.WaitAsync(cancellationToken);

        // The semaphore is released in finally, so a failed restore or a cancelled wait does not
        // block later InitAsync calls.
        try
        {
            // Start the client-wide loops once

            if (!_clientLoopsStarted)
            {
                // Restore runs before any loop starts, so restored values are already in _buffer
                // when InitBufferSendingAsync first scans it. Restore happens only on the first
                // InitAsync.
                await RestoreBufferAsync(cancellationToken);
                // The loops take the dispose token, not the caller's, so cancelling InitAsync's
                // token never stops them. The tasks are discarded and are tracked only by
                // _loopsRunning.
                _ = RunLoopAsync(() => InitBufferSendingAsync(_disposeCancellationTokenSource.Token));
                _ = RunLoopAsync(() => ProcessTagBufferAsync(_disposeCancellationTokenSource.Token));
                // Set only after the restore and both starts, so a restore that throws leaves the
                // flag unset and the next InitAsync tries again.
                _clientLoopsStarted = true;
                _clientLoopsStartedCount++;
            }

            // Start the per-dataset loop once per dataset

            if (_initializedDatasets.Add(datasetName))
            {
                // One cache loop per dataset name for the life of the client. A repeat InitAsync
                // with the same name starts nothing.
                _ = RunLoopAsync(() => RefreshTagCacheAsync(datasetName, _disposeCancellationTokenSource.Token));
                _datasetLoopsStartedCount++;
            }
        }
        finally
        {
            _initSemaphore.Release();
        }
    }

    // Counts the client loops that are running, so a monitor can tell when
    // a loop has exited.

    private async Task RunLoopAsync(Func<Task> loop)
    {
        // Counted before the loop starts, so LoopsRunning already includes a loop that has not yet
        // reached its first await.
        Interlocked.Increment(ref _loopsRunning);

        try
        {
            // An exception from the loop passes through finally into the returned task, which the
            // callers discard, so the count still drops.
            await loop().ConfigureAwait(false);
        }
        finally
        {
            Interlocked.Decrement(ref _loopsRunning);
        }
    }

    /// <summary>
    /// The hub is stopped first, then the loops are cancelled, then the buffers are written. A send
    /// cancelled mid-flight puts its chunk back in _failedToSend, and it is written if it lands
    /// before the persist step takes its snapshot.
    /// </summary>
    public async ValueTask DisposeAsync()
    {

        // Close the SignalR connection
        await DisconnectAsync(CancellationToken.None);

        // Cancel the loops

        await _disposeCancellationTokenSource.CancelAsync();

        // Persist the buffer to the disk
        await PersistBufferAsync();

        // The maps are cleared only after PersistBufferAsync has written them, so nothing is lost
        // from disk by clearing.
        _datasets.Clear();
        _previous.Clear();
        _buffer.Clear();
        _tagBuffers.Clear();
        _tagCaches.Clear();
        lock (_failedToSendLock) _failedToSend.Clear();

        // The HTTP client goes last, after the persist step, which needs no network.
        _httpClient?.Dispose();

    }

    private async Task RestoreBufferAsync(CancellationToken cancellationToken)
    {

        // Restore the buffers

        if (_storeForwardEnabled && Directory.Exists(_storeForewardPath))
        {
            // Holding the .state semaphore keeps PersistBufferAsync from rewriting a file while it
            // is being read.
            await _storeForwardSemaphor.WaitAsync(cancellationToken);
            try
            {
                foreach (var file in EnumerateStoreForwardFiles(_storeForewardPath, storeForwardFileExtension))
                {
                    // The dataset name is the file name with its extension removed, for example
                    // "line1.state" gives "line1". Replace removes every occurrence of the
                    // extension text, not only the last one.
                    var datasetName = file.Name.Replace(file.Extension, "");
                    var filename = file.FullName;
                    // Checked again because the listing may be stale by the time each file is
                    // read.
                    if (File.Exists(filename))
                    {
                        try
                        {
                            _logger.LogDebug("{Component} restoring {Dataset} buffer ...", Component, datasetName);
                            using var filestream = new FileStream(filename, FileMode.Open, FileAccess.Read);
                            // The restored queues replace any in-memory entry for the dataset
                            // outright.
                            _buffer[datasetName] = await MessagePackSerializer.DeserializeAsync<ConcurrentDictionary<string, ConcurrentQueue<TVQ>>>(filestream, _mpacOptions, cancellationToken);
                            await filestream.DisposeAsync();
                            // The file's last write time, in UTC, stamps the marker point added to
                            // each restored tag.
                            var lastWrite = file.LastWriteTimeUtc;
                            foreach (var tag in _buffer[datasetName].Keys)
                            {
                                // Mark each restored tag at the time the buffer was saved

                                var td = new TVQ { Timestamp = lastWrite, Quality = 64 };
                                // Goes through the live path of BufferData. On a first restore
                                // _previous is empty, so the marker is queued after the restored
                                // points and becomes the tag's previous value. A later live value
                                // equal to an old one is then still queued, because the marker has
                                // no value.
                                BufferData(datasetName, tag, [td]);
                            }
                            // The file is deleted only after a successful read. Any exception
                            // skips the delete, so the file is tried again on the next restore.
                            File.Delete(filename);
                            _logger.LogDebug("{Component} {Dataset} buffer restored, {File} deleted", Component, datasetName, filename);
                        }
                        catch (Exception e)
                        {
                            // Logged at critical level and not rethrown, so one bad file does not
                            // stop the other datasets from being restored.
                            _logger.LogCritical("{Component} {Dataset} buffer failed to restore: {Exception}", Component, datasetName, e.Message);
                        }
                    }
                }
            }
            finally
            {
                _storeForwardSemaphor.Release();
            }

            // Faulted files are read after the .state files, each under its own semaphore.
            await _faultedSemaphor.WaitAsync(cancellationToken);
            try
            {
                foreach (var file in EnumerateStoreForwardFiles(_storeForewardPath, faultedFileExtension))
                {
                    var datasetName = file.Name.Replace(file.Extension, "");
                    var filename = file.FullName;
                    if (File.Exists(filename))
                    {
                        try
                        {
                            _logger.LogDebug("{Component} restoring {Dataset} faulted buffer ...", Component, datasetName);
                            using var filestream = new FileStream(filename, FileMode.Open, FileAccess.Read);
                            // The file holds failed chunks for every dataset, as
                            // PersistBufferAsync writes them, and this replaces _failedToSend as a
                            // whole.
                            _failedToSend = await MessagePackSerializer.DeserializeAsync<Dictionary<string, Dictionary<string, List<TVQ>>>>(filestream, _mpacOptions, cancellationToken);
                            await filestream.DisposeAsync();
                            var lastWrite = file.LastWriteTimeUtc;
                            // The indexer throws if the file's map lacks this dataset. The catch
                            // then logs the error and leaves the file in place.
                            foreach (var tag in _failedToSend[datasetName].Keys)
                            {
                                // Mark each restored tag at the time the buffer was saved

                                var td = new TVQ { Timestamp = lastWrite, Quality = 64 };
                                // Besides adding the marker, this creates a _buffer entry for the
                                // dataset. That lets InitBufferSendingAsync start a send loop,
                                // which takes the failed chunk first.
                                BufferData(datasetName, tag, [td]);
                            }
                            // The file is deleted only once its chunks are in memory and each tag
                            // has been marked.
                            File.Delete(filename);
                            _logger.LogDebug("{Component} {Dataset} faulted buffer restored, {File} deleted", Component, datasetName, filename);
                        }
                        catch (Exception e)
                        {
                            _logger.LogCritical("{Component} faulted buffer failed to restore: {Exception}", Component, e.Message);
                        }
                    }
                }
            }
            finally
            {
                _faultedSemaphor.Release();
            }
        }
    }

    private async Task PersistBufferAsync()
    {
        // Without store and forward, nothing is written, and failed chunks stay only in memory.
        if (!_storeForwardEnabled) return;

        _logger.LogTrace("{Component} PersistBufferAsync enter", Component);

        // Create the folder to persist into

        try
        {
            // Does nothing when the folder already exists. If creating it fails, nothing is
            // written at all.
            Directory.CreateDirectory(_storeForewardPath);
        }
        catch (Exception e)
        {
            _logger.LogError("{Component} store forward path could not be created: {Exception}", Component, e.Message);
            return;
        }

        // Persist faults

        await _faultedSemaphor.WaitAsync();
        try
        {
            // Copies only the outer map under the lock. The per-dataset maps are shared, so one
            // that a send loop replaces afterwards is not in the copy.
            var failedToSend = FailedToSendSnapshot();
            foreach (var dataset in failedToSend.Keys)
            {
                var filename = Path.Combine(_storeForewardPath, dataset + faultedFileExtension);
                // Datasets with no failed points are skipped, so any older .faulted file for them
                // stays as it was.
                var count = failedToSend[dataset].Values.Sum(q => q.Count);
                if (count > 0)
                {
                    try
                    {
                        _logger.LogDebug("{Component} saving {Dataset} faulted buffer, {Buffer} points ...", Component, dataset, count);
                        // FileMode.Create truncates an existing file, so each write replaces the
                        // previous one.
                        using var filestream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                        // Writes the whole snapshot, every dataset, into each dataset's file. That
                        // matches the full map RestoreBufferAsync expects to read back.
                        await MessagePackSerializer.SerializeAsync(filestream, failedToSend, _mpacOptions);
                        _logger.LogDebug("{Component} {Dataset} faulted buffer saved", Component, dataset);
                    }
                    catch (Exception e)
                    {
                        _logger.LogWarning("{Component} {Dataset} faulted buffer failed to write: {Exception}", Component, dataset, e.Message);
                    }
                }
            }
        }
        finally
        {
            _faultedSemaphor.Release();
        }

        // Persist buffers

        await _storeForwardSemaphor.WaitAsync();
        try
        {
            // Each .state file holds one dataset's tag-to-queue map, the shape RestoreBufferAsync
            // deserializes into _buffer.
            foreach (var dataset in _buffer.Keys)
            {
                var filename = Path.Combine(_storeForewardPath, dataset + storeForwardFileExtension);
                // Counts points across the dataset's queues. Empty datasets write no file, and any
                // older file for them is kept.
                var count = _buffer[dataset].Values.Sum(q => q.Count);
                if (count > 0)
                {
                    try
                    {
                        _logger.LogDebug("{Component} saving {Dataset} buffer, {Buffer} points ...", Component, dataset, count);
                        using var filestream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                        // The queues stay in memory. The file is a copy, and send loops can keep
                        // draining the queues while it is written.
                        await MessagePackSerializer.SerializeAsync(filestream, _buffer[dataset], _mpacOptions);
                        _logger.LogDebug("{Component} {Dataset} buffer saved", Component, dataset);
                    }
                    catch (Exception e)
                    {
                        // Logged as a warning only, so one dataset's failed write does not stop
                        // the next.
                        _logger.LogWarning("{Component} {Dataset} buffer failed to write: {Exception}", Component, dataset, e.Message);
                    }
                }
            }
        }
        finally
        {
            _storeForwardSemaphor.Release();
        }
        _logger.LogTrace("{Component} PersistBufferAsync exit", Component);
    }

    // Removes any leftover store-and-forward files for a dataset once its
    // buffer has been delivered again.

    private void CleanupStoreForwardFiles(string dataset)
    {
        // Both names are built as PersistBufferAsync builds them: the dataset name plus the
        // extension, in the store-forward folder.
        var faultedFile = Path.Combine(_storeForewardPath, dataset + faultedFileExtension);
        var bufferFile = Path.Combine(_storeForewardPath, dataset + storeForwardFileExtension);

        // Both deletes share one try, so a failure on the faulted file skips the state file. Both
        // wait for the next recovery.
        try
        {
            if (File.Exists(faultedFile))
            {
                File.Delete(faultedFile);
                _logger.LogDebug("{Component} {Dataset} store forward faulted file deleted", Component, dataset);
            }
            if (File.Exists(bufferFile))
            {
                File.Delete(bufferFile);
                _logger.LogDebug("{Component} {Dataset} store forward state file deleted", Component, dataset);
            }
        }
        catch (Exception e)
        {
            _logger.LogWarning("{Component} {Dataset} failed to clean up store forward files: {Exception}", Component, dataset, e.Message);
        }
    }

    /// <summary>
    /// Total number of tag values buffered for the client
    /// </summary>

    public long BufferCount => 0 + _buffer.Values.Sum(d => d.Values.Sum(q => q.Count))
                               + FailedToSendSnapshot().Values.Sum(d => d.Values.Sum(q => q.Count));

    /// <summary>
    /// Copies the outer map under the lock, so the caller can enumerate it while send loops replace
    /// entries. The inner maps and lists are not copied.
    /// </summary>
    private Dictionary<string, Dictionary<string, List<TVQ>>> FailedToSendSnapshot()
    {
        lock (_failedToSendLock)
        {
            // A plain Dictionary is not safe to read while another thread writes it, which is why
            // the copy is taken under the same lock.
            return new Dictionary<string, Dictionary<string, List<TVQ>>>(_failedToSend);
        }
    }

    /// <summary>
    /// Hands the dataset's failed chunk to the caller and leaves an empty map in its place, so the
    /// chunk is sent by one loop only. Returns null when there is no entry or every list is empty.
    /// </summary>
    private Dictionary<string, List<TVQ>>? TakeFailedToSend(string dataset)
    {
        lock (_failedToSendLock)
        {
            if (!_failedToSend.TryGetValue(dataset, out var failed) || failed.Values.Sum(q => q.Count) == 0)
                return null;
            // Replaced rather than removed, so the dataset keeps a key in _failedToSend.
            _failedToSend[dataset] = [];
            return failed;
        }
    }

    /// <summary>
    /// Fetch a list of existing available datasets from the server
    /// </summary>

    public async Task<List<Dataset>> GetDatasetsAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A non-success status throws in EnsureSuccessStatusCode and lands in the catch below.
            var response = await _httpClient.GetAsync("api/datasets");
            response.EnsureSuccessStatusCode();
            using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            // Deserialized with default System.Text.Json options, so property names must match
            // case exactly. A JSON null body gives an empty list.
            return await JsonSerializer.DeserializeAsync<List<Dataset>>(stream) ?? [];
        }
        catch (Exception exception)
        {
            // Any failure, including a non-success status, is logged here, and the method then
            // returns null instead of throwing.
            var baseAddress = _httpClient.BaseAddress;
            _logger.LogWarning(exception, "{Component} GetDatasetsAsync failed for {BaseAddress}: {ExceptionType}: {Exception}", Component, baseAddress, exception.GetType().Name, exception.Message);
        }

        return null;
    }

    // The credentials the next request from this client will use.
    // Nothing before the first request (and so before the first token).
    public ConnectionAuthResult CurrentAuth() => _tokenHandler.CurrentResult();

    /// <summary>
    /// Succeeds once the historian is reachable and every request it sends is signed in.
    /// It fails when it is not, so a plugin loader can stop counting a collector
    /// (and moving on) until the client works.
    /// </summary>
    public async Task EnsureAuthenticatedAsync(CancellationToken cancellationToken)
    {
        // Any non-success status, a 401 or 403 included, throws HttpRequestException. The body is
        // never read.
        var response = await _httpClient.GetAsync("api/datasets", cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Fetch the dataset from the server
    /// </summary>

    public async Task<Dataset> GetDatasetAsync(string dataset, CancellationToken cancellationToken)
    {
        // Escaping keeps the name in one path segment, for example "a/b" becomes "a%2Fb".
        var escapedDataset = Uri.EscapeDataString(dataset);
        var response = await _httpClient.GetAsync($"api/datasets/{escapedDataset}");
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        return await JsonSerializer.DeserializeAsync<Dataset>(stream);
    }

    /// <summary>
    /// Check if a dataset exists on the server
    /// </summary>

    public async Task<bool> DatasetExistsAsync(string dataset, CancellationToken cancellationToken)
    {
        var escapedDataset = Uri.EscapeDataString(dataset);
        // The server answers with a JSON boolean, which is read directly.
        var response = await _httpClient.GetAsync($"api/datasets/{escapedDataset}/exists", cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        return await JsonSerializer.DeserializeAsync<bool>(stream, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Update a dataset with some info
    /// </summary>

    public async Task UpdateDatasetAsync(string dataset, Dataset datasetInfo, CancellationToken cancellationToken)
    {
        var escapedDataset = Uri.EscapeDataString(dataset);
        // PostAsJsonAsync serializes with the web defaults, which use camelCase property names.
        var response = await _httpClient.PostAsJsonAsync($"api/datasets/{escapedDataset}", datasetInfo, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Fetch a list of tags from the server
    /// </summary>

    public async Task<Dictionary<string, List<Tag>>> GetTagsAsync(string dataset, string? contains = null, CancellationToken cancellationToken = default)
    {
        var escapedDataset = Uri.EscapeDataString(dataset);
        // The filter is trimmed and appended without escaping. A null or whitespace filter adds no
        // query string at all.
        var response = await _httpClient.GetAsync($"api/datasets/{escapedDataset}/tags" + (string.IsNullOrWhiteSpace(contains) ? "" : $"?contains={contains.Trim()}"), cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // A JSON null body gives an empty map. The map's keys are whatever grouping the server
        // returns.
        var tags = await JsonSerializer.DeserializeAsync<Dictionary<string, List<Tag>>>(stream);
        return tags ?? [];
    }

    /// <summary>
    /// Add some tag info to a dataset on the server
    /// </summary>

    public async Task AddTagsAsync(string dataset, List<Tag> tags, CancellationToken cancellationToken)
    {
        var escapedDataset = Uri.EscapeDataString(dataset);
        // Sends the whole list in one POST. ProcessTagBufferAsync caps it at _sendTagInfoChunk
        // tags.
        var response = await _httpClient.PostAsJsonAsync($"api/datasets/{escapedDataset}/tags", tags, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Refresh the local tag cache by fetching from the server
    /// </summary>

    private async Task RefreshTagCacheAsync(string datasetName, CancellationToken cancellationToken)
    {
        // Retries with a growing wait until the cache has been populated.

        var gate = NewRetryGate();

        // Returns after the first successful fill, so the cache is never refreshed again by this
        // loop. After that, only successful tag sends update it.
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // A dataset that doesn't exist yet isn't an error. It just
                    // needs no cache.

                    if (!await DatasetExistsAsync(datasetName, cancellationToken))
                    {
                        // Creates an empty cache, so MergeTags has an entry to compare against.
                        _tagCaches.GetOrAdd(datasetName, _ => []);
                        // This flag is shared by all datasets, so this one also lets
                        // ProcessTagBufferAsync start sending for the others.
                        _tagCacheSuccessfullyPopulated = true;

                        _logger.LogInformation("{Component} dataset {Dataset} does not exist yet. Tag cache initialized as empty.",
                            Component, datasetName);
                        return;
                    }

                    var serverTags = await GetTagsAsync(datasetName, cancellationToken: cancellationToken);
                    // A lazy query, so Count() below enumerates the server lists a second time.
                    // Only each tag's Name is used as a key, not the grouping keys.
                    var newCache = serverTags.Values.SelectMany(list => list);
                    var cache = _tagCaches.GetOrAdd(datasetName, _ => []);
                    foreach (var tag in newCache)
                        cache[tag.Name] = tag;
                    _tagCacheSuccessfullyPopulated = true;

                    _logger.LogInformation("{Component} tag cache successfully populated for dataset {Dataset} with {Count} tags",
                        Component, datasetName, newCache.Count());
                    return;
                }
                catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // Failed logs the reason and returns how long to wait. The filter lets
                    // exceptions thrown after cancellation escape to the outer catch instead.
                    var wait = Failed(gate, exception, "the tag cache for dataset '" + datasetName + "'");
                    // The wait is cancelled by the dispose token, which throws
                    // OperationCanceledException and ends the loop through the outer catch.
                    await gate.WaitAsync(wait, cancellationToken).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _logger.LogInformation("{Component} Refresh tag cache loop stopped", Component);
        }
    }

    private async Task ProcessTagBufferAsync(CancellationToken cancellationToken)
    {
        // Tag info is sent only after some dataset's cache is filled, so merges do not resend
        // everything the server already has.
        _logger.LogDebug("{Component} tag processing loop started", Component);
        // Retries with a growing wait while the historian cannot be reached.

        var gate = NewRetryGate();

        try
        {
            // Runs until DisposeAsync cancels the dispose token.
            while (!cancellationToken.IsCancellationRequested)
            {
                // Hold off when the cache isn't populated, or when the historian cannot
                // be reached yet.
                if (!_tagCacheSuccessfullyPopulated || !gate.Ready())
                {
                    // Waiting on the flag or the gate uses the short idle period, so the gate
                    // itself sets how long sending is held off.
                    await Task.Delay(_tagBufferIdlePeriod, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // Records whether any dataset filled a whole chunk in this pass. If so, the queue
                // may hold more, and the loop skips its nap.
                var sentFullChunk = false;

                // Enumerating a ConcurrentDictionary is safe while BufferTagInfo adds new
                // datasets, though datasets added during the pass may be missed until the next
                // one.
                foreach (var tagBuffer in _tagBuffers)
                {
                    // Checked again for each dataset, so a failure in this pass stops the
                    // remaining datasets until the gate reopens.
                    if (!gate.Ready())
                    {
                        break;
                    }

                    var dataset = tagBuffer.Key;
                    var buffer = tagBuffer.Value;

                    var count = 0;
                    var tags = new List<Tag>();
                    do
                    {
                        // An empty queue ends the batch early. Otherwise at most _sendTagInfoChunk
                        // tags are taken.
                        if (!buffer.TryDequeue(out var tag))
                            break;
                        tags.Add(tag);
                        count++;
                    } while (count < _sendTagInfoChunk);

                    if (tags.Count > 0)
                    {
                        // Exactly a full chunk means the queue may not be empty. For example,
                        // 100000 tags taken out of 150000 sets this flag, and the next pass starts
                        // at once.
                        if (tags.Count == _sendTagInfoChunk)
                        {
                            sentFullChunk = true;
                        }

                        // Duplicate names collapse to the last one, and tags unchanged from the
                        // cache are dropped, so the POST can be smaller than the batch.
                        var mergedTags = MergeTags(tags, dataset);

                        if (mergedTags.Any())
                        {
                            await _sendTagInfoSemaphore.WaitAsync(cancellationToken);
                            try
                            {
                                _logger.LogDebug("{Component} sending tag info for dataset {Dataset}: {Count} tags ...",
                                    Component, dataset, mergedTags.Count);
                                await AddTagsAsync(dataset, mergedTags, cancellationToken);
                                _logger.LogDebug("{Component} successfully sent tag info for dataset {Dataset}: {Count} tags",
                                    Component, dataset, mergedTags.Count);
                                // Resets the gate's growing wait after any successful send.
                                gate.Succeeded();
                                // Update the cached, so future merges will work.
                                var cache = _tagCaches.GetOrAdd(dataset, _ => []);
                                foreach (var tag in mergedTags)
                                {
                                    // The cache is updated only after a successful send, so a
                                    // failed batch is compared again against the same old cache.
                                    cache[tag.Name] = tag;
                                }
                            }
                            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
                            {
                                // The wait that Failed returns is not awaited here. The loop
                                // instead skips datasets until gate.Ready() turns true.
                                Failed(gate, exception, "tag updates");
                                _logger.LogDebug("{Component} re-enqueuing {Count} tags for dataset {Dataset} for retry.", Component, mergedTags.Count, dataset);
                                // Re-enqueue the tags at the END of the queue.
                                var bufferToRequeue = _tagBuffers.GetOrAdd(dataset, _ => []);
                                foreach (var tag in mergedTags)
                                {
                                    // Tags go to the back of their queue, behind any that arrived
                                    // during the send, so a newer update for the same name is
                                    // dequeued and merged after them.
                                    bufferToRequeue.Enqueue(tag);
                                }
                            }
                            finally
                            {
                                // Released in finally, so a failed or cancelled send cannot block
                                // later tag sends.
                                _sendTagInfoSemaphore.Release();
                            }
                        }
                    }
                }

                // Only nap when we didn't send a full chunk in this pass.

                if (!sentFullChunk)
                {
                    // Cancellation during this delay throws, and the outer catch ends the loop.
                    await Task.Delay(_tagBufferIdlePeriod, cancellationToken).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _logger.LogInformation("{Component} Tag update loop stopped", Component);
        }
    }

    /// <summary>
    /// Merges tag updates.
    /// </summary>
    /// <returns>A list of tags containing only the actual changes or additions.</returns>
    internal List<Tag> MergeTags(List<Tag> tags, string dataset)
    {
        // Collapse duplicate names within this same batch, last wins.
        var incomingByName = new Dictionary<string, Tag>();
        // Collapses duplicate names within the batch, last one wins. For example, [A with
        // description "x", A with description "y"] leaves one A with "y".
        foreach (var tag in tags)
        {
            // Tags with a null or empty name are skipped with a warning and never reach the cache.
            if (string.IsNullOrEmpty(tag.Name))
            {
                _logger?.LogWarning("{Component} received a tag with no name in dataset {Dataset}, skipping.", Component, dataset);
                continue;
            }

            incomingByName[tag.Name] = tag;
        }

        // Adds an empty cache when the dataset has none yet, so a lookup below always has a cache
        // to read.
        var cache = _tagCaches.GetOrAdd(dataset, _ => []);

        var updatesToSend = new List<Tag>();

        foreach (var candidateTag in incomingByName.Values)
        {
            // Get existing tag info or null if it doesn't exist.
            cache.TryGetValue(candidateTag.Name, out var existing);

            // Merge properties.
            var mergedTag = MergeTagProperties(existing, candidateTag);

            // Compare merged tag with existing one.
            if (ShouldSendTagUpdate(existing, mergedTag))
            {
                // Only merged tags that differ from the cached entry are kept. The caller sends
                // exactly this list.
                updatesToSend.Add(mergedTag);
            }
        }

        if (updatesToSend.Count > 0)
        {
            _logger?.LogDebug("{Component} Prepared {Count} tag updates for dataset {Dataset} after merging.", Component, updatesToSend.Count, dataset);
        }

        return updatesToSend;
    }

    /// <summary>
    /// Performs the actual property-by-property merge logic.
    /// </summary>
    internal static Tag MergeTagProperties(Tag? existing, Tag candidate)
    {
        // Merge Fields: candidate fields take precedence over existing fields.
        var mergedFields = new Dictionary<string, string>();

        // Existing fields go in first and candidate fields overwrite them. For example, existing
        // {a:1, b:2} with candidate {b:3} gives {a:1, b:3}. A key cannot be removed this way.
        if (existing?.Fields != null)
        {
            foreach (var field in existing.Value.Fields!)
            {
                mergedFields[field.Key] = field.Value;
            }
        }

        if (candidate.Fields != null)
        {
            foreach (var field in candidate.Fields)
            {
                mergedFields[field.Key] = field.Value;
            }
        }

        // An empty result becomes null, so a tag with no fields always carries null, which the
        // comparers treat as equal to empty.
        var finalFields = mergedFields.Count == 0 ? null : mergedFields;

        var mergedUom = new Dictionary<short, string>();

        if (existing?.UOM != null)
        {
            foreach (var uomEntry in existing.Value.UOM!)
            {
                mergedUom[uomEntry.Key] = uomEntry.Value;
            }
        }

        // Units are merged the same way, keyed by short. A null or empty candidate map keeps the
        // existing units.
        if (candidate.UOM != null && candidate.UOM.Count > 0)
        {
            foreach (var uomEntry in candidate.UOM)
            {
                mergedUom[uomEntry.Key] = uomEntry.Value;
            }
        }

        // Empty becomes null, as with fields.
        var finalUom = mergedUom.Count == 0 ? null : mergedUom;

        // The candidate's value is used when it is not blank, then the existing value, then the
        // candidate's own blank value. For example, existing "F2" with candidate "" gives "F2".
        var finalFormat = !string.IsNullOrWhiteSpace(candidate.Format) ? candidate.Format : existing?.Format ?? candidate.Format;
        var finalDescription = !string.IsNullOrWhiteSpace(candidate.Description) ? candidate.Description : existing?.Description ?? candidate.Description;
        // Keep the existing type rather than blanking it; never blank a known type.
        var finalDataType = candidate.DataType ?? existing?.DataType;

        // Create the final merged tag.
        return candidate with
        {
            DataType = finalDataType,
            Fields = finalFields,
            UOM = finalUom,
            Format = finalFormat,
            Description = finalDescription,
        };
    }

    /// <summary>
    /// Determines if the merged tag represents a change from the existing tag info.
    /// </summary>
    internal static bool ShouldSendTagUpdate(Tag? existing, Tag mergedTag)
    {
        // With no existing entry the merged tag is always sent.
        if (existing == null)
        {
            return true; // New tag.
        }

        // Check if any property in the merged tag is different from the corresponding property in the existing tag.
        var fieldsChanged = !AreFieldDictionariesEqual(existing.Value.Fields, mergedTag.Fields);
        // Units are compared with null and empty counted as equal, so an empty map never looks
        // like a change.
        var uomChanged = !AreUomDictionariesEqual(existing.Value.UOM, mergedTag.UOM);
        // Type, format and description are compared by value. Strings use ordinal equality, so a
        // change in case counts as a change.
        var dataTypeChanged = existing.Value.DataType != mergedTag.DataType;
        var formatChanged = existing.Value.Format != mergedTag.Format;
        var descriptionChanged = existing.Value.Description != mergedTag.Description;

        // Any one differing property is enough to send the whole merged tag.
        return fieldsChanged || uomChanged || dataTypeChanged || formatChanged || descriptionChanged;
    }

    /// <summary>
    /// Helper for comparing two dictionaries, accounting for null references and empty dictionaries.
    /// </summary>
    internal static bool AreFieldDictionariesEqual(Dictionary<string, string>? fields1, Dictionary<string, string>? fields2)
    {
        // Covers the same map and the case of both being null.
        if (ReferenceEquals(fields1, fields2))
        {
            return true;
        }

        // Null is treated as empty, so null and {} compare equal.
        var f1 = fields1 ?? [];
        var f2 = fields2 ?? [];

        // A different count means some key is missing on one side.
        if (f1.Count != f2.Count)
        {
            return false;
        }

        if (f1.Count == 0) // Both are empty (since counts are equal)
        {
            return true;
        }

        foreach (var kvp in f1)
        {
            // Keys are looked up with f2's comparer, and values are compared ordinally. For
            // example, {a:"1"} and {a:"01"} differ.
            if (!f2.TryGetValue(kvp.Key, out var value2) || !string.Equals(kvp.Value, value2))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Helper for comparing two UOM dictionaries for equality, handling nulls and empty dictionaries.
    /// </summary>
    internal static bool AreUomDictionariesEqual(Dictionary<short, string>? uom1, Dictionary<short, string>? uom2)
    {
        // Same rules as for fields: the same reference or both null are equal.
        if (ReferenceEquals(uom1, uom2))
        {
            return true;
        }

        // Null counts as empty, so null and {} are equal.
        var u1 = uom1 ?? [];
        var u2 = uom2 ?? [];

        if (u1.Count != u2.Count)
        {
            return false;
        }

        if (u1.Count == 0) // Both are empty (counts are equal)
        {
            return true;
        }

        foreach (var kvp in u1)
        {
            // Compared per short key, and the unit strings are compared ordinally.
            if (!u2.TryGetValue(kvp.Key, out var value2) || !string.Equals(kvp.Value, value2))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Buffer the tag info of a dataset
    /// </summary>

    public void BufferTagInfo(string dataset, List<Tag> tags, CancellationToken cancellationToken)
    {
        // Queued as given, with no merging or filtering. ProcessTagBufferAsync merges the tags
        // when it dequeues them.
        var buffer = _tagBuffers.GetOrAdd(dataset, _ => []);
        foreach (var tag in tags)
            buffer.Enqueue(tag);
    }

    /// <summary>
    /// Update a tag of a dataset on the server
    /// </summary>

    public async Task UpdateTagAsync(string dataset, string tagname, Tag tag, CancellationToken cancellationToken)
    {
        // Both names are escaped separately, so a slash in either stays inside its own path
        // segment.
        var escapedDataset = Uri.EscapeDataString(dataset);
        var escapedTagname = Uri.EscapeDataString(tagname);
        var response = await _httpClient.PostAsJsonAsync($"api/datasets/{escapedDataset}/tags/{escapedTagname}", tag, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Remove some tags of a dataset on the server
    /// </summary>

    public async Task RemoveTagsAsync(string dataset, List<string> tagnames, CancellationToken cancellationToken)
    {
        var escapedDataset = Uri.EscapeDataString(dataset);
        // The tag names go as a JSON body on a DELETE, which is why the message is built by hand
        // and sent with SendAsync.
        var request = new HttpRequestMessage
        {
            Method = HttpMethod.Delete,
            RequestUri = new Uri($"api/datasets/{escapedDataset}/tags", UriKind.Relative),
            Content = System.Net.Http.Json.JsonContent.Create(tagnames),
        };
        // The relative URI is resolved against BaseAddress by HttpClient.
        var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Get the tag data of a dataset from the server
    /// </summary>

    public async Task<TVQsResponse> GetDataAsync(string dataset, List<string> tagnames,
        DateTime? start = null, DateTime? end = null, double? unixStart = null, double? unixEnd = null,
        string? relativeStart = null, string? relativeEnd = null,
        CancellationToken cancellationToken = default)
    {
        var escapedDataset = Uri.EscapeDataString(dataset);
        // One tagname parameter per tag, each escaped. For example, ["a b","c"] gives
        // "tagname=a%20b&tagname=c".
        var tagParams = string.Join("&", tagnames.Select(tagname => $"tagname={Uri.EscapeDataString(tagname)}"));
        var url = new StringBuilder($"api/datasets/{escapedDataset}/data?{tagParams}");

        // Absolute times are converted to UTC and written with six fractional digits and a literal
        // Z. Unix times use the invariant culture, so a decimal point never becomes a comma.
        var dict = new Dictionary<string, string?>
        {
            ["start"] = start.HasValue ? $"{start.Value.ToUniversalTime():yyyy-MM-ddTHH:mm:ss.ffffff}Z" : null,
            ["end"] = end.HasValue ? $"{end.Value.ToUniversalTime():yyyy-MM-ddTHH:mm:ss.ffffff}Z" : null,
            ["unixStart"] = unixStart?.ToString(CultureInfo.InvariantCulture),
            ["unixEnd"] = unixEnd?.ToString(CultureInfo.InvariantCulture),
            ["relativeStart"] = relativeStart,
            ["relativeEnd"] = relativeEnd
        };

        foreach (var kvp in dict)
        {
            // Only the bounds that were given are added, so the server applies its own defaults to
            // the rest.
            if (kvp.Value != null)
            {
                // Appended as given, without escaping. This matters for the relative strings,
                // which come from the caller.
                url.Append($"&{kvp.Key}={kvp.Value}");
            }
        }

        var response = await _httpClient.GetAsync(url.ToString(), cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync();
        // A JSON null body yields the default value of TVQsResponse.
        return await JsonSerializer.DeserializeAsync<TVQsResponse>(stream, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Connect to the server SignalR hub in order to listen for values on subscribed tags
    /// </summary>
    /// <param name="handler">Action to receive the data</param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>

    public async Task ConnectAsync(Action<HubResponse> handler, CancellationToken cancellationToken, Action<TagChangedResponse>? tagHandler = null)
    {
        // Runs only when the hub is disconnected. While it is connected or connecting, the call
        // does nothing, and the given handlers are not attached.
        if (_hubConnection.State == HubConnectionState.Disconnected)
        {
            // StartAsync is not given the token, so it cannot be cancelled through this call.
            await _hubConnection.StartAsync();
            // Handlers are removed and added again, so a second connect replaces them rather than
            // delivering each message twice.
            _hubConnection.Remove("Data");
            _hubConnection.Remove("TagChanged");
            _hubConnection.On("Data", handler);
            if (tagHandler != null)
            {
                // Without a tag handler, "TagChanged" stays unhandled because it was removed just
                // above.
                _hubConnection.On("TagChanged", tagHandler);
            }

            // The state handlers below are attached once. Later connects only swap the message
            // handlers.
            if (_stateHandlersRegistered) return;
            _stateHandlersRegistered = true;

            // Connection state handlers

            _hubConnection.Closed += async (ex) =>
            {
                // _closeRequested is set by DisconnectAsync, so a close it caused is logged at
                // debug level and not as a warning.
                if (_closeRequested)
                {
                    _logger.LogDebug("{Component} hub connection to {BaseAddress} closed on request.", Component, _httpClient.BaseAddress);
                }
                else
                {
                    _logger.LogWarning("{Component} hub connection to {BaseAddress} has disconnected: {Exception}", Component, _httpClient.BaseAddress, ex?.Message ?? "Unknown");
                }

                // Raised on every close, whether requested or not, with the exception or null.
                ConnectionClosed?.Invoke(ex);
            };

            _hubConnection.Reconnecting += async (ex) =>
            {
                // Raised only when automatic reconnect is on. The SignalR library raises
                // Reconnecting before each attempt.
                _logger.LogInformation("{Component} hub reconnecting to {BaseAddress}: {Exception}", Component, _httpClient.BaseAddress, ex?.Message ?? "...");
                Reconnecting?.Invoke(ex);
            };

            // Replays every recorded subscription on the new connection, in the order they were
            // added. It uses the token captured from the first ConnectAsync call.
            _hubConnection.Reconnected += async (connectionId) =>
            {
                _logger.LogInformation("{Component} hub reconnected to {BaseAddress}: {ConnectionId}", Component, _httpClient.BaseAddress, connectionId);
                // Resubscribe
                foreach (var subscription in _subscriptions)
                {
                    // One invocation per subscription, awaited in turn. A throw here stops the
                    // replay and skips the Reconnected event.
                    await _hubConnection.InvokeAsync("Subscribe", subscription.Dataset, subscription.Tagname, cancellationToken);
                }

                foreach (var subscription in _tagSubscriptions)
                {
                    await _hubConnection.InvokeAsync("SubscribeToTags", subscription.Dataset, subscription.Tagname, cancellationToken);
                }
                _logger.LogInformation("{Component} hub resubscribed to {Data} data, {Tags} tag subscriptions",
                    Component, _subscriptions.Count, _tagSubscriptions.Count);
                // Raised only after all subscriptions have been replayed.
                Reconnected?.Invoke();
            };
        }
    }

    /// <summary>
    /// Send normal status updates using the data API
    /// </summary>

    public Task StatusAsync(string dataset, StatusTypes status, CancellationToken cancellationToken)
    {
        // The status value is cast to the quality byte of a plain value point.
        var body = new TVQ { Timestamp = DateTime.UtcNow, Quality = (byte)status };
        return SendStatusAsync(dataset, status, body, cancellationToken);
    }

    /// <summary>
    /// Send collector status updates using the new collector-aware API.
    /// Defaults to <see cref="StatusTypes.Running"/> for pure heartbeats.
    /// </summary>

    public Task StatusAsync(string dataset, StatusTypes status, string pluginId, string pluginType, CancellationToken cancellationToken,
        string? collectorId = null, string? collectorName = null)
    {
        // The collector id falls back to the client name when none is given.
        var body = BuildCollectorStatus(status, _clientName, pluginId, pluginType, collectorId, DateTime.UtcNow, collectorName);
        return SendStatusAsync(dataset, status, body, cancellationToken);
    }

    /// <summary>
    /// Blank ids become the client name, and blank names become null. For example, collectorId "  "
    /// gives the client name, and collectorName "" gives null.
    /// </summary>
    internal static CollectorStatusRequest BuildCollectorStatus(
        StatusTypes status,
        string clientName,
        string pluginId,
        string pluginType,
        string? collectorId,
        DateTime timestampUtc,
        string? collectorName = null) => new()
        {
            Timestamp = timestampUtc,
            Quality = (byte)status,
            CollectorId = string.IsNullOrWhiteSpace(collectorId) ? clientName : collectorId,
            CollectorName = string.IsNullOrWhiteSpace(collectorName) ? null : collectorName,
            PluginId = pluginId,
            PluginType = pluginType,
        };

    /// <summary>
    /// Generic so either body shape is posted as JSON to the same status endpoint.
    /// </summary>
    private async Task SendStatusAsync<T>(string dataset, StatusTypes status, T body, CancellationToken cancellationToken)
    {
        // A non-running status marks the previous values, so the next value
        // of each tag is buffered even when it is unchanged.
        if (status != StatusTypes.Running)
            SeedPreviousWithMarker(dataset, (byte)status);

        // Only heartbeats are throttled. A shutdown or a fault is sent whatever its
        // state, because a process down long enough for them to wait would never say so.
        if (status == StatusTypes.Running && !_statusGate.Ready())
        {
            // Heartbeats are dropped while the gate waits. Stopped and Failure statuses skip this
            // check and are always posted.
            _logger.LogTrace("{Component} status skipped while the Historian connection waits to retry", Component);
            return;
        }

        _logger.LogTrace("{Component} sending status to {BaseAddress} ...", Component, _httpClient.BaseAddress);
        try
        {
            // The previous values are marked before any post, so the marking stands even when the
            // post fails or is skipped.
            var escapedDataset = Uri.EscapeDataString(dataset);
            var response = await _httpClient.PostAsJsonAsync($"api/datasets/{escapedDataset}/status", body, cancellationToken);
            response.EnsureSuccessStatusCode();
            _logger.LogTrace("{Component} status sent to {BaseAddress}", Component, _httpClient.BaseAddress);
            // Logs at information level only when Succeeded reports true. That keeps routine
            // heartbeats silent.
            if (_statusGate.Succeeded())
            {
                _logger.LogInformation("{Connection}: status updates reach the Historian again.", _connection.Name);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Stopping, not a failure.
        }
        catch (Exception exception)
        {
            // Any failure, including a non-success status, is logged through the gate rather than
            // thrown, so status calls never throw for network errors.
            Failed(_statusGate, exception, "status updates");
        }
    }

    /// <summary>
    /// Close the SignalR client
    /// </summary>

    private async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        if (_hubConnection != null)
        {
            // Set before stopping, so the Closed handler sees a requested close.
            _closeRequested = true;
            // Remove specific handlers that were added by ConnectAsync
            _hubConnection.Remove("Data");
            // Message handlers are removed before the stop, so no data arrives during shutdown.
            _hubConnection.Remove("TagChanged");

            // Once the hub is disposed, it cannot be started again by ConnectAsync.
            await _hubConnection.StopAsync(cancellationToken);
            await _hubConnection.DisposeAsync();
        }
    }

    /// <summary>
    /// Subscribe the client to a specific dataset tag
    /// </summary>

    public async Task Subscribe(string dataset, string tagname, CancellationToken cancellationToken)
    {
        // The hub call comes before the list update. A failed invoke throws, leaves the key
        // unrecorded, and so is not replayed on reconnect.
        var tagKey = new TagKey(dataset, tagname);
        if (!_subscriptions.Contains(tagKey))
        {
            // Throws if the hub is not connected, so ConnectAsync must have run first.
            await _hubConnection.InvokeAsync("Subscribe", tagKey.Dataset, tagKey.Tagname, cancellationToken);
            _subscriptions.Add(tagKey);
        }
    }

    /// <summary>
    /// Unsubscribe the client from a specific dataset tag
    /// </summary>

    public async Task Unsubscribe(string dataset, string tagname, CancellationToken cancellationToken)
    {
        // Only a recorded key is sent to the hub. An unknown key is a no-op.
        var tagKey = new TagKey(dataset, tagname);
        if (_subscriptions.Contains(tagKey))
        {
            await _hubConnection.InvokeAsync("Unsubscribe", tagKey.Dataset, tagKey.Tagname, cancellationToken);
            // Removed after the hub call succeeds, so a failed call keeps the key and replays it
            // on reconnect.
            _subscriptions.Remove(tagKey);
        }
    }

    /// <summary>
    /// Subscribe the client to a tag pattern in a dataset
    /// </summary>

    public async Task SubscribeToTags(string dataset, string pattern, CancellationToken cancellationToken)
    {
        // The pattern is stored in the Tagname slot of the key, in its own list apart from
        // single-tag subscriptions.
        var tagKey = new TagKey(dataset, pattern);
        if (!_tagSubscriptions.Contains(tagKey))
        {
            await _hubConnection.InvokeAsync("SubscribeToTags", dataset, pattern, cancellationToken);
            _tagSubscriptions.Add(tagKey);
        }
    }

    /// <summary>
    /// Unsubscribe the client from a tag pattern in a dataset
    /// </summary>

    public async Task UnsubscribeFromTags(string dataset, string pattern, CancellationToken cancellationToken)
    {
        // Same order as Unsubscribe: the hub call first, then removal from the list.
        var tagKey = new TagKey(dataset, pattern);
        if (_tagSubscriptions.Contains(tagKey))
        {
            await _hubConnection.InvokeAsync("UnsubscribeFromTags", dataset, pattern, cancellationToken);
            _tagSubscriptions.Remove(tagKey);
        }
    }

    /// <summary>
    /// Send specific data to a dataset on the server
    /// </summary>

    private async Task SendDataAsync(string dataset, Dictionary<string, List<TVQ>> data, CancellationToken cancellationToken)
    {
        // The body maps tag name to its list of points.
        var escapedDataset = Uri.EscapeDataString(dataset);
        var response = await _httpClient.PostAsJsonAsync($"api/datasets/{escapedDataset}/data", data, cancellationToken);
        // A non-success status throws, and the send loop stores the chunk in _failedToSend.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Buffer the data of a dataset
    /// </summary>

    public void BufferData(string dataset, string tagname, List<TVQ> data)
    {
        // Live values: this overload always takes the change-filtered path.
        BufferData(dataset, tagname, data, false);
    }

    /// <param name="isHistorical">
    /// Historical replays carry old timestamps; skip change-filtering so they
    /// don't corrupt the change-detection state for live data.
    /// </param>
    public void BufferData(string dataset, string tagname, List<TVQ> data, bool isHistorical)
    {
        // Created lazily by BufferEnqueue, so a call whose points are all filtered out creates no
        // queue and no _buffer entry.
        ConcurrentQueue<TVQ>? queue = null;

        // --- Historical path: just buffer, no change detection ---
        if (isHistorical)
        {
            // Historical points are sorted and queued without reading or updating _previous, so
            // old timestamps do not move the live comparison point.
            foreach (var tvq in data.OrderBy(tvq => tvq.Timestamp))
                BufferEnqueue(tvq);
            return;
        }

        // --- Live path: existing change detection ---
        var existing = _previous.GetOrAdd(dataset, _ => []);
        var hasPrevious = existing.TryGetValue(tagname, out var last);

        // Sorted by timestamp. OrderBy is stable, so points with equal times keep their input
        // order.
        foreach (var tvq in data.OrderBy(tvq => tvq.Timestamp))
        {
            if (hasPrevious)
            {
                // A point at or before the last seen time is dropped. For example, with last at
                // t=10, inputs at t=9 and t=10 are skipped.
                if (tvq.Timestamp <= last.Timestamp)
                    continue;
                // Equal value and quality is a repeat. It is not queued, but it still moves last
                // forward, so later points compare against the newest time.
                if (Equals(tvq.Value, last.Value) && tvq.Quality == last.Quality)
                {
                    last = tvq;
                    continue;
                }
            }
            // For example, with last (t=10, v=5), the points (t=11, v=7) and (t=12, v=5) are both
            // queued, because each differs from the one before it.
            BufferEnqueue(tvq);
            last = tvq;
            hasPrevious = true;
        }

        // Stored only when a point was seen, so a call where nothing passed leaves no entry.
        if (hasPrevious)
            existing[tagname] = last;

        void BufferEnqueue(TVQ tvq)
        {
            // Both map levels are created on first use. A new dataset key is what
            // InitBufferSendingAsync picks up to start a send loop.
            queue ??= _buffer.GetOrAdd(dataset, _ => [])
                .GetOrAdd(tagname, _ => []);
            queue.Enqueue(tvq);
        }
    }

    internal IReadOnlyList<TVQ> PeekBuffer(string dataset, string tagname)
    {
        // Returns an empty list when either level is missing.
        if (!_buffer.TryGetValue(dataset, out var byTag) || !byTag.TryGetValue(tagname, out var queue))
            return Array.Empty<TVQ>();
        // A copy of the queue at this moment, so later dequeues do not change the result.
        return [.. queue];
    }

    internal TVQ? PeekPrevious(string dataset, string tagname)
    {
        // Null when the dataset or tag has never been seen on the live path.
        return _previous.TryGetValue(dataset, out var byTag) && byTag.TryGetValue(tagname, out var last)
            ? last
            : null;
    }

    // Replaces each tag's previous value with a marker of the given quality,
    // so the next value of the tag is not filtered out as unchanged.

    private void SeedPreviousWithMarker(string dataset, byte quality)
    {
        // Datasets with no live values yet have nothing to mark.
        if (!_previous.TryGetValue(dataset, out var byTag))
            return;

        foreach (var (tagname, last) in byTag)
        {
            // Keeps the timestamp but clears the value and sets the quality. For example, with
            // last (t=10, v=5) marked as Failure, the next (t=11, v=5, Running) differs and is
            // queued.
            byTag[tagname] = new TVQ { Timestamp = last.Timestamp, Value = null, Quality = quality };
        }
    }

    internal Task RunSendLoopForTestsAsync(string dataset, CancellationToken cancellationToken)
    {
        // Runs the dataset's send loop directly with the given token. With CancellationToken.None
        // it makes one pass.
        return SendDatasetBufferAsync(dataset, cancellationToken);
    }

    internal Task RunTagCacheLoopForTestsAsync(string dataset, CancellationToken cancellationToken)
    {
        // Runs the cache loop directly, without InitAsync, and with the given token.
        return RefreshTagCacheAsync(dataset, cancellationToken);
    }

    // A failure that retrying cannot fix: the server refused the credentials,
    // sign-in failed for good, or the TLS certificate was rejected.

    internal static bool IsDefinitiveSendFailure(Exception ex)
    {
        // True when any exception in the chain is a 401 or 403 HttpRequestException or a
        // non-transient ConnectionAuthException, or when TlsRejection.IsIn reports the exception.
        // A timeout, for example, is not definitive.
        return ExceptionChain.Walk(ex).Any(e => e switch
        {
            HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden } => true,
            ConnectionAuthException { IsTransient: false } => true,
            _ => false,
        }) || TlsRejection.IsIn(ex);
    }

    private ServerRetryGate NewRetryGate()
    {
        // Each gate reads the clock through a lambda and gets the fingerprint method as a
        // callback, so both are read whenever the gate asks.
        return new ServerRetryGate(() => Time, CredentialFingerprint);
    }

    // A hash of the credentials in use, so a retry gate can tell when they change.

    internal string CredentialFingerprint()
    {
        // A missing Auth section is treated as default settings, so the fingerprint can still be
        // computed.
        var auth = _clientConfig.Auth ?? new AuthConfig();
        // Joined with newlines, with null parts written as empty. Any change in mode, id, secret
        // or IdP endpoint changes the hash.
        var fingerprint = string.Join('\n', auth.Mode, auth.ClientId, auth.ClientSecret, auth.IdP?.Host, auth.IdP?.Port, auth.IdP?.UseTls);

        // In Host mode the host's own sign-in settings are added, so a change on the host side
        // also changes the fingerprint.
        if (auth.Mode == ConnectionAuthMode.Host)
        {
            var host = _hostIdentity?.Invoke();
            if (host != null)
            {
                fingerprint = string.Join('\n', fingerprint, host.AuthEnabled, host.ClientId, host.ClientSecret, host.Host, host.Port, host.UseTls);
            }
        }

        // Hashed with SHA-256 into 64 uppercase hex characters, so the gate compares a digest and
        // never the secret itself.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint)));
    }

    internal string DescribeFailure(Exception ex)
    {
        // Reads the token handler's current result, so the message reflects whether a token was
        // being sent when the call failed.
        var auth = _tokenHandler.CurrentResult();
        return ConnectionFailureClassifier.Classify(ex, "the Historian", _connection.Name, _connection.Page, auth.SendsToken, auth.HostSignInOff).Reason;
    }

    private TimeSpan Failed(ServerRetryGate gate, Exception ex, string what)
    {
        var reason = DescribeFailure(ex);
        // Definitive failures are passed to the gate as such. The gate returns the wait and
        // whether this failure deserves a warning.
        var (wait, warn) = gate.Failed(IsDefinitiveSendFailure(ex), reason);

        // Only failures the gate flags reach warning level. Others are logged at debug level, with
        // their wait.
        if (warn)
        {
            _logger.LogWarning("{Reason} Retrying {What} with a growing wait.", reason, what);
        }
        else
        {
            _logger.LogDebug("{Reason} Retrying {What} in {Wait}.", reason, what, wait);
        }

        return wait;
    }

    private async Task SendDatasetBufferAsync(string dataset, CancellationToken cancellationToken)
    {
        // A call with CancellationToken.None runs a single pass and doesn't wait
        // after a failure.
        var disposing = cancellationToken == CancellationToken.None;
        // Local to this loop, so each dataset tracks its own store-and-forward state.
        var sendFailed = false;
        // The retry gate for this dataset's sends.
        var gate = NewRetryGate();

        while (!cancellationToken.IsCancellationRequested)
        {
            // Set only when a send fails. A non-null value makes the loop wait through the gate
            // before the next pass.
            TimeSpan? backoff = null;

            _logger.LogTrace("{Component} [{Dataset}] send loop iteration start", Component, dataset);
            var sw = Stopwatch.StartNew();
            var chunk = 0;

            // The key exists, because send loops start only for keys already in _buffer, and
            // nothing removes them while the loops run.
            var buffer = _buffer[dataset];
            var data = new Dictionary<string, List<TVQ>>();

            // Failed sends take priority over new data.
            if (TakeFailedToSend(dataset) is { } failed)
            {
                // A failed chunk is sent alone, as it was, before any new data is taken from the
                // queues.
                data = failed;
                chunk = data.Values.Sum(q => q.Count);
                _logger.LogDebug("{Component} failed to send chunk for dataset {Dataset} ready to send: {Chunk}", Component, dataset, chunk);
            }
            else
            {
                // Build a batch directly from the concurrent queues with ~_sendChunk TVQ points.
                foreach (var key in buffer.Keys)
                {
                    // Empty queues are skipped, so they add no key to the batch.
                    if (buffer[key].IsEmpty)
                    {
                        continue;
                    }

                    // A key gets an entry only when its queue had points at the check above.
                    data[key] = [];
                    do
                    {
                        // The key is looked up again inside the loop, so a queue replaced or
                        // removed meanwhile just ends this key's share.
                        if (!buffer.TryGetValue(key, out var queueForKey)) // Re-check, key could have been removed by another thread.
                            break;
                        if (!queueForKey.TryDequeue(out var tvq))
                            break;
                        data[key].Add(tvq);
                        chunk++;
                    } while (chunk != _sendChunk);

                    if (chunk == _sendChunk)
                    {
                        // A full chunk ends the batch. Later tags wait for the next pass, which
                        // starts at once because there is no delay after a send.
                        break;
                    }
                }
            }

            if (chunk > 0)
            {
                _logger.LogTrace("{Component} [{Dataset}] waiting for send semaphore ...", Component, dataset);
                // Waits behind other datasets' sends. Cancelling here throws out of the loop
                // before the try, with the chunk still in data.
                await _sendDataSemaphore.WaitAsync(cancellationToken);
                _logger.LogTrace("{Component} [{Dataset}] send semaphore acquired", Component, dataset);
                try
                {
                    _logger.LogDebug("{Component} sending chunk for dataset {Dataset}: {Chunk} points for {Tags} tags ...", Component, dataset, chunk, data.Keys.Count);
                    sw.Restart();
                    // Throws on a network error or a non-success status, and both are handled
                    // below.
                    await SendDataAsync(dataset, data, cancellationToken);
                    _logger.LogDebug("{Component} successfully sent chunk for dataset {Dataset}: {Chunk} points for {Tags} tags in {Timespan}ms", Component, dataset, chunk, data.Keys.Count, sw.ElapsedMilliseconds);
                    // Resets this dataset's growing wait after any successful send.
                    gate.Succeeded();
                    // Recovery happens only on the first success after a failure. The marker and
                    // the file cleanup run once per outage.
                    if (sendFailed)
                    {
                        _logger.LogInformation("{Component} store and forward deactivated for dataset {Dataset}. Dataset buffer contains {Buffer} points.", Component, dataset, buffer.Values.Sum(q => q.Count));
                        sendFailed = false;
                        // Mark the end of the gap, so the next value of each tag is buffered.
                        SeedPreviousWithMarker(dataset, 64);
                        // A successful send means the chunk on disk has been delivered, so the
                        // leftover files would only resend old data.
                        CleanupStoreForwardFiles(dataset);
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    _logger.LogTrace("{Component} [{Dataset}] send cancelled, re-queuing data", Component, dataset);
                    // The chunk is put back whole under the lock, replacing whatever entry the
                    // dataset had, so the next loop or the persist step still has it.
                    lock (_failedToSendLock) _failedToSend[dataset] = data;
                    break;
                }
                catch (Exception exception)
                {
                    // The failed chunk goes back as the dataset's pending failure and is taken
                    // first on the next pass.
                    lock (_failedToSendLock) _failedToSend[dataset] = data;
                    _logger.LogTrace("{Component} [{Dataset}] send failed, persisting buffers ...", Component, dataset);
                    // Writes both the failed chunks and the queues to disk on every failure, while
                    // still holding the send semaphore.
                    await PersistBufferAsync();
                    _logger.LogTrace("{Component} [{Dataset}] persist complete", Component, dataset);
                    var reason = DescribeFailure(exception);
                    // Item1 is the wait. Definitive failures go to the gate flagged as such.
                    backoff = gate.Failed(IsDefinitiveSendFailure(exception), reason).Item1;
                    _logger.LogDebug("{Component} [{Dataset}] send failed; trying again in {Delay}.",
                        Component, dataset, backoff);

                    // Logged and marked only on the first failure of an outage. Later failures
                    // only back off.
                    if (!sendFailed)
                    {
                        _logger.LogWarning("{Component} store and forward activated for dataset {Dataset}. Buffered {Buffer} points. {Reason}", Component, dataset, BufferCount, reason);
                        sendFailed = true;
                        // Mark the start of the gap, so the next value of each tag is buffered.
                        SeedPreviousWithMarker(dataset, 64);
                    }
                }
                finally
                {
                    // Released in finally, so a failure, or a cancellation after the semaphore was
                    // taken, frees it for other datasets.
                    _sendDataSemaphore.Release();
                    _logger.LogTrace("{Component} [{Dataset}] send semaphore released", Component, dataset);
                }

                // Outside the semaphore: a server that answers nothing must not hold
                // up the other datasets' sends while the wait runs. It grows while the
                // failures last and is reset the moment a send succeeds.

                if (backoff is { } wait && !disposing)
                {
                    try
                    {
                        // A gate wait cancelled by the dispose token ends this loop. The chunk is
                        // already back in _failedToSend.
                        await gate.WaitAsync(wait, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
            else
            {
                try
                {
                    // Nothing was sent, so the loop pauses before looking again. A cancel here
                    // ends the loop.
                    await Task.Delay(_sendDatasetBufferPeriod, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    _logger.LogInformation("{Component} sending buffer for dataset {Dataset} cancelled", Component, dataset);
                    break;
                }
            }

            // _bufferCount is shared by all send loops, so only a change since any loop last
            // looked raises the event.
            if (_bufferCount != BufferCount)
            {
                _bufferCount = BufferCount;
                BufferChanged?.Invoke(this, BufferCount);
            }

            // With CancellationToken.None the loop could never be cancelled, so it
            // runs a single send per call.
            if (disposing)
                break;
        }
    }

    /// <summary>
    /// Last total reported through BufferChanged. It starts at zero, so the first non-empty buffer
    /// raises the event.
    /// </summary>
    private long _bufferCount = 0;

    private async Task InitBufferSendingAsync(CancellationToken cancellationToken)
    {
        // Scans _buffer for new datasets until disposal.
        while (!cancellationToken.IsCancellationRequested)
        {

            try
            {
                // The first scan happens one period after InitAsync, so restored and early values
                // wait at least that long before a send.
                await Task.Delay(_initBufferSendingPeriod, cancellationToken).ConfigureAwait(false);

                // Keys added by BufferData, or by a restore, after this point are found on the
                // next scan.
                foreach (var dataset in _buffer.Keys)
                {
                    // TryAdd succeeds once per dataset for the client's life, so a send loop that
                    // has ended is never started again.
                    if (_datasets.TryAdd(dataset, 0))
                    {
                        _logger.LogDebug("{Component} buffer sending initialized for dataset {Dataset}", Component, dataset);
                        // The loop is given this loop's token, the dispose token, so disposal
                        // stops every send loop.
                        _ = RunLoopAsync(() => SendDatasetBufferAsync(dataset, cancellationToken));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes only from the dispose token, during the delay.
                _logger.LogInformation("{Component} buffer sending initializer cancelled", Component);
                break;
            }
        }
    }

    /// <summary>
    /// Each value is sent as a quality byte, in the plain status body or in a collector status. A
    /// non-running value also marks the previous values through SeedPreviousWithMarker.
    /// </summary>
    public enum StatusTypes
    {
        Running = 192,
        Stopped = 28,
        Failure = 24,
    }
};
