using Selravo.Collector.Abstractions;
using Selravo.Collector.Hubs;
using Selravo.Historian.Client;
using Selravo.Historian.Shared;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Selravo.Collector
{
    /// <summary>
    /// Runs one configured plugin and fans its tags and values out to every linked historian,
    /// keeping a bounded preview and a throughput history; StopAsync and DisposeAsync may run more
    /// than once, because each step checks for null or an empty list.
    /// </summary>
    public sealed class CollectorInstance : IAsyncDisposable
    {
        private const string Component = "CollectorInstance";

        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly CollectorInstanceConfig _config;
        private readonly ICollectorPluginModule _module;
        private readonly Microsoft.Extensions.Logging.ILoggerFactory _loggerFactory;
        private readonly MediatR.IMediator _mediator;
        private readonly string _dataPath;
        private readonly string _certificatesPath;

        private ICollectorPlugin? _plugin;
        private CollectorPluginContext? _context;
        private CancellationTokenSource? _activeCts;
        private bool _active;
        private DateTime? _startedAt;

        /// <summary>
        /// Replaced as a whole array and never mutated in place, so event handlers and the
        /// heartbeat can enumerate a snapshot while InitCoreAsync or teardown swaps it.
        /// </summary>
        private volatile IReadOnlyList<HistorianSink> _historians = Array.Empty<HistorianSink>();
        private readonly ConcurrentDictionary<string, byte> _knownTags = new();

        /// <summary>
        /// Caps both the entries kept per tag and the entries taken from one batch: a batch of 1200
        /// values feeds only its last 500 into the preview.
        /// </summary>
        private const int MaxPreviewTvqsPerTag = 500;
        private readonly ConcurrentDictionary<string, CollectorSupervisor.PreviewTagInfo> _previewTags = new();
        private readonly ConcurrentDictionary<string, LinkedList<TVQ>> _previewData = new();

        /// <summary>
        /// Values counted since the last heartbeat; swapped to zero there, so each sample covers
        /// one bucket only.
        /// </summary>
        private int _tvqsPending;
        private const int ThroughputBucketSecs = 5;
        private const int ThroughputMaxSamples = 120;
        /// <summary>
        /// Holds at most 120 samples of 5 seconds each, so the history spans about ten minutes.
        /// </summary>
        private readonly ConcurrentQueue<(DateTime Timestamp, double TagsPerSecond)> _throughputHistory = new();
        private readonly TimeSpan _heartbeatPeriod = TimeSpan.FromSeconds(ThroughputBucketSecs);

        private readonly Selravo.Core.Plugins.Abstractions.IPluginHealthReporter _health;
        private readonly Selravo.Core.Plugins.Abstractions.IPluginConnectionReporter _connection;

        public string Id => _config.Id;
        public string Name => _config.Name;
        public string Type => _config.Type;
        public bool IsActive => _active;
        public ICollectorPluginModule Module => _module;
        public IReadOnlyList<HistorianSink> Historians => _historians;
        public DateTime? StartedAt => _startedAt;
        public int TagCount => _knownTags.Count;
        public long BufferCount => _historians.Sum(h => h.Client.BufferCount);
        /// <summary>
        /// Copied to a list so callers never enumerate the live queue while the heartbeat trims it.
        /// </summary>
        public IReadOnlyList<(DateTime Timestamp, double TagsPerSecond)> ThroughputHistory => _throughputHistory.ToList().AsReadOnly();
        internal ICollectorPlugin? Plugin => _plugin;

        /// <summary>
        /// Status id and id both carry the config id; a blank name becomes null and a null type
        /// becomes empty.
        /// </summary>
        internal (string statusId, string? statusName, string id, string type) StatusIdentity =>
            (_config.Id,
             string.IsNullOrWhiteSpace(_config.Name) ? null : _config.Name,
             _config.Id,
             _config.Type ?? string.Empty);


        /// Fired whenever tags are added to this instance, already filtered to this instance.
        internal event EventHandler<TagsCreatedEventArgs>? TagsForPreview;

        public CollectorInstance(
            CollectorInstanceConfig config,
            ICollectorPluginModule module,
            Microsoft.Extensions.Logging.ILoggerFactory loggerFactory,
            MediatR.IMediator mediator,
            string dataPath,
            string certificatesPath,
            Selravo.Core.Plugins.Abstractions.IPluginHealthReporter? health = null,
            Selravo.Core.Plugins.Abstractions.IPluginConnectionReporter? connection = null)
        {
            _health = health ?? Selravo.Core.Plugins.Abstractions.NullPluginHealthReporter.Instance;
            _connection = connection ?? Selravo.Core.Plugins.Abstractions.NullPluginConnectionReporter.Instance;
            _config = config;
            _module = module;
            _loggerFactory = loggerFactory;
            _mediator = mediator;
            _logger = CollectorIdentityLogger.Tag(loggerFactory.CreateLogger("Selravo.Collector.Instance[" + config.Name + "]"), config.Id, config.Name);
            _dataPath = dataPath;
            _certificatesPath = certificatesPath;
        }

        private System.Threading.Tasks.Task PublishStateAsync(CancellationToken ct = default)
            => _mediator.Publish(
                new Selravo.Collector.Application.Instances.InstanceStateChangedNotification(
                    _config.Id, _config.Active, _startedAt, BufferCount, TagCount), ct);

        /// <summary>
        /// Does nothing when already active. The linked source cancels the heartbeat and plugin
        /// work on either application shutdown or StopAsync.
        /// </summary>
        public async Task StartAsync(CancellationToken applicationStopping)
        {
            if (_active)
                return;

            _activeCts = CancellationTokenSource.CreateLinkedTokenSource(applicationStopping);
            await InitAsync(_activeCts.Token);
        }

        /// <summary>
        /// The token is cancelled before teardown so the heartbeat loop and pending status sends
        /// end instead of racing the disposal of their clients.
        /// </summary>
        public async Task StopAsync()
        {
            _activeCts?.Cancel();
            _activeCts?.Dispose();
            _activeCts = null;

            await DisposePluginAndHistoriansAsync();
        }

        /// <summary>
        /// State is published whether initialisation succeeds or throws, so observers see a failed
        /// start too.
        /// </summary>
        private async Task InitAsync(CancellationToken cancellationToken)
        {
            try
            {
                await InitCoreAsync(cancellationToken);
            }
            finally
            {
                await PublishStateAsync();
            }
        }

        private async Task InitCoreAsync(CancellationToken cancellationToken)
        {
            if (_config.Settings == null)
                throw new InvalidOperationException("'Settings' is not configured.");

            if (_config.ResolvedHistorians == null || _config.ResolvedHistorians.Count == 0)
                throw new InvalidOperationException("'Historians' is not configured.");

            // Each instance keeps its store-and-forward queues under its own id folder.
            var instanceDataPath = System.IO.Path.Combine(_dataPath, _config.Id);
            System.IO.Directory.CreateDirectory(instanceDataPath);

            var historians = new List<HistorianSink>();

            foreach (var (link, resolved) in _config.ResolvedHistorians)
            {
                // An unnamed historian falls back to its link key for log messages and migration.
                var name = resolved.Name.Length > 0 ? resolved.Name : link;
                var where = $"'{name}' ({link})";
                var client = resolved.Client;

                if (string.IsNullOrWhiteSpace(client.Host))
                    throw new InvalidOperationException($"Historian {where} has no 'Host' configured.");

                if (client.Port == null)
                    throw new InvalidOperationException($"Historian {where} has no 'Port' configured.");

                if (client.UseTls == null)
                    throw new InvalidOperationException($"Historian {where} has no 'UseTls' configured.");

                if (string.IsNullOrWhiteSpace(resolved.Dataset))
                    throw new InvalidOperationException($"Historian {where} has no 'dataset' on its link.");

                // Migrate before preparing the client: constructing the client opens
                // the queue files under its connection key.
                MigrateStoreForwardFolder(instanceDataPath, from: name, to: link, historian: where);

                var preparedClient = new Client(
                    client,
                    link,
                    instanceDataPath,
                    _logger,
                    resolved.HostIdentity ?? (() => null),
                    HistorianLinkAuth.ConnectionName(name));

                await preparedClient.InitAsync(resolved.Dataset, cancellationToken);

                historians.Add(new HistorianSink(preparedClient, resolved.Dataset));
                // Published after each client initialises, so a failure on a later historian still
                // leaves the earlier ones in _historians for teardown to dispose.
                _historians = historians.ToArray();
            }

            var scopedLoggerFactory = new CollectorScopedLoggerFactory(
                Selravo.Core.Logging.LogIdentity.CreateBoundFactory(CollectorLogProperties.Identity(_config.Id, _config.Name)),
                _config.Id);

            _context = new CollectorPluginContext(
                _config.Id,
                _config.Settings,
                scopedLoggerFactory,
                instanceDataPath,
                _certificatesPath,
                _health,
                _connection);
            var context = _context;

            try
            {
                // Creation and start failures are wrapped with the plugin type so the cause names
                // which plugin failed; clients already prepared stay in place for StopAsync.
                _plugin = _module.Create(context);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Plugin '{_config.Type}' could not be created: {ex.Message}", ex);
            }

            // Handlers attach before StartAsync so no tags or data the plugin buffers while
            // starting are lost.
            _plugin.TagsBuffered += OnTagsBuffered;
            _plugin.DataBuffered += OnDataBuffered;
            _plugin.Disconnected += OnDisconnected;

            _logger.LogInformation("{Component} plugin {Type} starting ...", Component, _config.Type);
            try
            {
                await _plugin.StartAsync(cancellationToken);
                _logger.LogInformation("{Component} plugin {Type} started", Component, _config.Type);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Plugin '{_config.Type}' failed to start: {ex.Message}", ex);
            }

            // Not awaited; the loop runs until the instance token is cancelled.
            _ = HeartbeatAsync(cancellationToken);

            // Active is set only after the plugin started, so a failed start leaves the instance
            // inactive and a retry is allowed.
            _startedAt = DateTime.UtcNow;
            _active = true;

            _logger.LogInformation("{Component} started", Component);
        }

        /// Tears the instance down, best-effort at every step.
        ///
        /// The steps are independent: one historian's client failing to dispose is no reason not to dispose
        /// the rest and not to reset the instance. Failures are logged, and the instance is left reset however
        /// the teardown ends.
        private async Task DisposePluginAndHistoriansAsync()
        {
            try
            {
                if (_plugin != null)
                {
                    // Handlers detach first so a plugin still raising events during dispose cannot
                    // buffer into clients being torn down.
                    _plugin.TagsBuffered -= OnTagsBuffered;
                    _plugin.DataBuffered -= OnDataBuffered;
                    _plugin.Disconnected -= OnDisconnected;
                    try
                    {
                        await _plugin.DisposeAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "{Component} plugin {Type} threw during dispose: {Exception}",
                            Component, _config.Type, ex.Message);
                    }
                    _plugin = null;
                }

                // Dispose the plugin context before the historian clients
                _context?.Dispose();
                _context = null;

                // A stopped status is sent before each client is disposed; one failing historian
                // is logged and the rest are still handled.
                foreach (var (client, dataset) in _historians)
                {
                    try
                    {
                        await client.StatusAsync(
                            dataset,
                            Selravo.Historian.Client.Client.StatusTypes.Stopped,
                            StatusIdentity.id,
                            StatusIdentity.type,
                            CancellationToken.None,
                            StatusIdentity.statusId,
                            StatusIdentity.statusName);
                        await client.DisposeAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "{Component} historian client threw during dispose: {Exception}",
                            Component, ex.Message);
                    }
                }

                // Cleared even if some clients failed to dispose, so no later event reaches a
                // disposed client.
                _historians = Array.Empty<HistorianSink>();
            }
            finally
            {
                _startedAt = null;
                _active = false;
                _logger.LogInformation("{Component} stopped", Component);

                // Announced only after the instance has finished tearing down, so a client that fetches
                // fresh state gets the settled value rather than one raced ahead of the cleanup above.
                // Teardown may run while the service provider is already disposed (process shutdown);
                // publishing must never break the cleanup, so failures here are logged, not thrown.
                try
                {
                    await PublishStateAsync();
                }
                catch (ObjectDisposedException)
                {
                    _logger.LogDebug(
                        "{Component} stopped-state publish skipped; the service provider is already disposed (process shutdown).",
                        Component);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "{Component} stopped-state publish failed during teardown: {Exception}",
                        Component, ex.Message);
                }
            }
        }

        private async Task HeartbeatAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Keep the instance visibly alive on its own historian data if the plugin
                // itself stops generating traffic. This deliberately does not change the
                // plugin's lifecycle—the plugin still owns retries/disconnect/reconnect.
                foreach (var (client, dataset) in _historians)
                {
                    try
                    {
                        await client.StatusAsync(
                            dataset,
                            Selravo.Historian.Client.Client.StatusTypes.Running,
                            StatusIdentity.id,
                            StatusIdentity.type,
                            cancellationToken,
                            StatusIdentity.statusId,
                            StatusIdentity.statusName);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "{Component} failed to send heartbeat status to historian: {Exception}", Component, ex.Message);
                    }
                }

                // Sample this bucket's value count and let the UI observe it. The bucket is
                // enqueued before publishing so a fetch triggered by the publish below already
                // reads it back via ThroughputHistory.
                try
                {
                    // Swapping resets the count atomically, so values buffered during sampling
                    // fall into the next bucket instead of being lost.
                    var count = Interlocked.Exchange(ref _tvqsPending, 0);
                    var ts = DateTime.UtcNow;
                    // Example: 40 values in a 5-second bucket give 8 values per second.
                    var tvqsPerSec = count / (double)ThroughputBucketSecs;

                    _throughputHistory.Enqueue((ts, tvqsPerSec));
                    while (_throughputHistory.Count > ThroughputMaxSamples)
                        _throughputHistory.TryDequeue(out _);

                    await _mediator.Publish(
                        new Selravo.Collector.Application.Throughput.ThroughputSampledNotification(_config.Id, ts, tvqsPerSec),
                        cancellationToken);

                    await PublishStateAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "{Component} failed to publish heartbeat sample: {Exception}", Component, ex.Message);
                }

                try
                {
                    await Task.Delay(_heartbeatPeriod, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private void OnTagsBuffered(object? sender, TagsCreatedEventArgs e)
        {
            // The last definition seen for a tag name replaces the earlier one in the preview;
            // duplicates count once in TagCount.
            foreach (var tag in e.tags)
            {
                _knownTags.TryAdd(tag.Name, 0);

                _previewTags[tag.Name] = new CollectorSupervisor.PreviewTagInfo(
                    tag.Name, tag.Description, tag.DataType,
                    tag.Fields, tag.UOM);
            }

            TagsForPreview?.Invoke(this, e);

            // Once stopped there is no instance token, so buffering proceeds uncancelled.
            var ct = _activeCts?.Token ?? CancellationToken.None;
            foreach (var (client, dataset) in _historians)
                client.BufferTagInfo(dataset, e.tags, ct);
        }

        private void OnDataBuffered(object? sender, DataBufferedEventArgs e)
        {
            // Historical batches count toward throughput but are kept out of the live preview.
            Interlocked.Add(ref _tvqsPending, e.TVQs.Count);

            if (e.TVQs.Count > 0 && !e.IsHistorical)
            {
                var skip = Math.Max(0, e.TVQs.Count - MaxPreviewTvqsPerTag);
                var bucket = _previewData.GetOrAdd(e.Tagname, _ => new LinkedList<TVQ>());
                TVQ? last = null;

                lock (bucket)
                {
                    for (var i = skip; i < e.TVQs.Count; i++)
                    {
                        // Values older than the newest kept one are skipped so each preview bucket
                        // stays in time order; equal timestamps are kept.
                        if (bucket.Last is not null
                            && e.TVQs[i].Timestamp < bucket.Last.Value.Timestamp)
                            continue;
                        bucket.AddLast(e.TVQs[i]);
                        last = e.TVQs[i];
                    }

                    while (bucket.Count > MaxPreviewTvqsPerTag)
                        bucket.RemoveFirst();
                }

                // Only the newest value appended is pushed, and only while someone is watching
                // this instance; the publish is not awaited, keeping the plugin callback short.
                if (last is { } value
                    && CollectorHub.HasInstanceSubscribers(_config.Id))
                {
                    _ = _mediator.Publish(
                        new Selravo.Collector.Application.Preview.PreviewDataAppendedNotification(
                            _config.Id, e.Tagname, value));
                }
            }

            // Every batch goes to every historian, including historical and empty batches.
            foreach (var (client, dataset) in _historians)
                client.BufferData(dataset, e.Tagname, e.TVQs, e.IsHistorical);
        }

        /// Preview data for the supervisor throughput page: one summary per tag, ordered by name.
        public List<CollectorSupervisor.PreviewTagSummary> GetPreviewSummary()
            => _previewTags.Values.Select(tag =>
            {
                TVQ? last = null;
                var count = 0;
                if (_previewData.TryGetValue(tag.Name, out var bucket))
                {
                    lock (bucket)
                    {
                        count = bucket.Count;
                        last = bucket.Last?.Value;
                    }
                }
                return new CollectorSupervisor.PreviewTagSummary(
                    tag.Name, tag.Description, tag.DataType,
                    tag.Fields, tag.UOM, count, last?.Value, last?.Timestamp);
            }).OrderBy(t => t.Name)
              .ToList();

        /// The recent values buffered for a single tag, most recent first, for the
        /// supervisor's on-demand table view. Distinct from the live preview
        /// subscription, which pushes only the latest value for each tag as it arrives.
        public List<TVQ> GetPreviewBufferForTag(string tagname)
            => _previewData.TryGetValue(tagname, out var bucket)
                ? Lock(bucket, static b => b.Reverse().ToList())
                : new List<TVQ>();

        /// <summary>
        /// Reads a bucket under the same lock the writer takes, so the list is never copied
        /// mid-append.
        /// </summary>
        private static List<TVQ> Lock(LinkedList<TVQ> bucket, Func<LinkedList<TVQ>, List<TVQ>> fn)
        {
            lock (bucket) return fn(bucket);
        }

        /// Drops everything buffered for the supervisor's throughput preview. The next
        /// batch the plugin buffers re-populates it, still filtered to this instance.
        public void ClearPreviewBuffer()
        {
            // A bucket still held by a concurrent writer may finish its append after this, but it
            // is no longer reachable from the dictionary.
            _previewTags.Clear();
            _previewData.Clear();

            _logger.LogInformation("{Component} preview buffer cleared", Component);
        }

        /// <summary>
        /// Async void because it is an event handler; every exception is caught inside, since one
        /// escaping here could not be observed by a caller.
        /// </summary>
        private async void OnDisconnected(object? sender, EventArgs e)
        {
            try
            {
                var ct = _activeCts?.Token ?? CancellationToken.None;

                foreach (var (client, dataset) in _historians)
                {
                    await client.StatusAsync(
                        dataset,
                        Selravo.Historian.Client.Client.StatusTypes.Failure,
                        StatusIdentity.id,
                        StatusIdentity.type,
                        ct,
                        StatusIdentity.statusId,
                        StatusIdentity.statusName);
                }

                _logger.LogWarning("{Component} plugin disconnected", Component);
            }
            catch (OperationCanceledException)
            {
                // Instance is shutting down, normal
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "{Component} error handling plugin disconnect: {Exception}", Component, ex.Message);
            }
        }

        public async ValueTask DisposeAsync()
        {
            await StopAsync();
        }

        /// <summary>
        /// True for a name that has the shape of a historian's permanent id (hst_ followed
        /// by six hex digits). Such a name must never key a folder: see MigrateStoreForwardFolder.
        /// </summary>
        internal static bool LooksLikeHistorianId(string name)
        {
            // Exactly "hst_" plus six hex digits, in any case; "HST_00aBcF" matches, "hst_00abc"
            // does not.
            return name.Length == 10
                && name.StartsWith("hst_", StringComparison.OrdinalIgnoreCase)
                && name.AsSpan(4).ContainsOnlyHex();
        }

        /// <summary>
        /// True for a name that is safe to hand to Path.Combine as a folder segment.
        /// </summary>
        /// <remarks>
        /// This is deliberately stricter than a containment check over the finished path.
        /// Path.Combine discards every earlier argument at a rooted one, and "C:evil" has no
        /// separator in it and still names a folder on another drive, so checking whether the
        /// result starts with its base would pass both. The folder under such a name is moved
        /// by a migration, so the name is checked on its own terms before a character of it is
        /// used as a path.
        /// </remarks>
        internal static bool IsSafeFolderName(string name)
        {
            // "." and ".." pass the character checks yet name the current or parent folder, so
            // they are refused explicitly.
            return !string.IsNullOrWhiteSpace(name)
                && name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0
                && name.IndexOfAny(new[]
                {
                    System.IO.Path.DirectorySeparatorChar,
                    System.IO.Path.AltDirectorySeparatorChar
                }) < 0
                && !System.IO.Path.IsPathRooted(name)
                && name != "."
                && name != "..";
        }

        /// <summary>
        /// Returned so callers can tell a quiet no-op from a refusal, a strand or a failed move;
        /// InitCoreAsync ignores the result.
        /// </summary>
        internal enum MigrationOutcome
        {
            NothingToDo,
            RefusedUnsafeName,
            Moved,
            Failed,
            StrandedDataFound,
            RefusedIdShapedName
        }

        /// <summary>
        /// Moves a historian's store-and-forward folder to its new key the first time the
        /// historian starts under that key.
        /// </summary>
        /// <remarks>
        /// The Client names that folder after its connection key, so a rename would otherwise
        /// abandon whatever was buffered and start a fresh queue silently, and everything still
        /// queued would never be offered again. Call it before constructing the Client;
        /// construction is what opens the queue files.
        /// </remarks>
        internal MigrationOutcome MigrateStoreForwardFolder(
            string instanceDataPath,
            string from,
            string to,
            string? historian = null)
        {
            // Defaults the log label to the same "'name' (link)" form the caller uses.
            historian ??= $"'{from}' ({to})";

            // Compare without regard for case: Windows file systems treat "CN=DEV" and
            // "cn=dev" as the same folder, so moving on an exact ordinal comparison would
            // acknowledge a rename that changed nothing on disk.
            if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
            {
                return MigrationOutcome.NothingToDo;
            }

            // Both names are about to be used to build filesystem paths, so a name with
            // directory syntax in it must never reach Path.Combine or the move below: that
            // would treat the outside of this collector's folder as one of its historians.
            if (!IsSafeFolderName(from) || !IsSafeFolderName(to))
            {
                _logger.LogWarning("{Component} historian {Historian}: '{From}' is not a plain folder name, so its store-and-forward folder will not be migrated. A name containing a path separator, a drive or '..' would address a folder outside this collector's own data directory.",
                    Component, historian, from);
                return MigrationOutcome.RefusedUnsafeName;
            }

            // A name that has the shape of a historian's permanent id may never become a key,
            // even though it passes the check above: migrating from such a name could adopt
            // the folder of whichever historian carries that id.
            if (LooksLikeHistorianId(from))
            {
                _logger.LogWarning("{Component} historian {Historian} is named like a historian id, so its store-and-forward folder will not be migrated: moving it could hand another historian's buffered data to this one. Rename the historian to something that is not of the form hst_xxxxxx.",
                    Component, historian);
                return MigrationOutcome.RefusedIdShapedName;
            }

            string oldPath = System.IO.Path.Combine(instanceDataPath, from);
            string newPath = System.IO.Path.Combine(instanceDataPath, to);

            if (!System.IO.Directory.Exists(oldPath))
            {
                return MigrationOutcome.NothingToDo;
            }

            // The new folder may already exist. Moving over it would throw, and merging two
            // queues would re-send or reorder data, so nothing is moved: if the old folder
            // still has contents, they stay on disk under the old key for the operator to
            // find, and the warning makes the strand visible rather than silent.
            if (System.IO.Directory.Exists(newPath))
            {
                bool stranded;
                try
                {
                    // Only emptiness matters here; an empty old folder under an existing new one
                    // is left alone and reported as nothing to do.
                    stranded = System.IO.Directory.EnumerateFileSystemEntries(oldPath).Any();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "{Component} historian {Historian}: could not read '{OldPath}' to check for stranded store-and-forward data. Check it by hand while the collector is stopped.",
                        Component, historian, oldPath);
                    return MigrationOutcome.Failed;
                }

                if (stranded)
                {
                    _logger.LogWarning("{Component} historian {Historian}: store-and-forward data is stranded under '{From}' while it now buffers under '{To}'. It will NOT be sent. Move the contents of '{OldPath}' into '{NewPath}' while the collector is stopped to recover it.",
                        Component, historian, from, to, oldPath, newPath);
                    return MigrationOutcome.StrandedDataFound;
                }

                return MigrationOutcome.NothingToDo;
            }

            try
            {
                // Runs only when the new folder is absent, so the move never merges two queues.
                System.IO.Directory.Move(oldPath, newPath);
                _logger.LogInformation("{Component} historian {Historian}: moved store-and-forward buffer from '{From}' to '{To}' so it survives a rename",
                    Component, historian, from, to);
                return MigrationOutcome.Moved;
            }
            catch (Exception ex)
            {
                // The data is still on disk under the old key; naming the old path here
                // gives the operator somewhere to find it.
                _logger.LogError(ex, "{Component} historian {Historian}: could not move the store-and-forward buffer from '{From}' to '{To}'. Buffered data is still on disk under '{OldPath}' and can be moved by hand; the collector continues with an empty buffer.",
                    Component, historian, from, to, oldPath);
                return MigrationOutcome.Failed;
            }
        }

    }
}
