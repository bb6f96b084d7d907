/*
 * Stores time-stamped tag values for one dataset directory. Numeric points go to hourly block
 * files split into groups of 20000 tag ids; other values are kept in hourly object blocks and
 * referenced by a numeric key. CreateAsync prepares an instance in order: configuration, state,
 * last values and tag metadata, then existing blocks, then gap markers since the previous run,
 * then persistence, maintenance and diagnostic loops. Those loops share the in-memory dictionaries
 * and one cancellation source. AddTVQs sorts a batch and sends each point to AddTVQ or AddLateTVQ,
 * or counts it as dropped, by comparing it with the tag's last point. Reads combine hour-block
 * queries with GetBoundaryAsync, and Dispose cancels the loops and flushes blocks and state files.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Globalization;
using MediatR;
using MessagePack;
using Microsoft.Extensions.Logging;
using Selravo.Storage.Domain;
using KeyAttribute = MessagePack.KeyAttribute;

namespace Selravo.Storage
{
    /// <summary>
    /// Members rely on the paths, logger and loaded state that CreateAsync fills in, so an instance
    /// is usable only after CreateAsync has returned it.
    /// </summary>
    public class Dataset : IDisposable, IDataset
    {
        /// <summary>
        /// Passed as the first structured-logging argument of every message here, so all entries
        /// from this class share one label.
        /// </summary>
        private const string Component = "Dataset";
        /// <summary>
        /// Every file this class reads or writes goes through these options: config, state,
        /// tag.last, tag.config and migration files. Reader and writer must use the same LZ4
        /// block-array compression, so changing it makes existing files unreadable.
        /// </summary>
        private readonly MessagePackSerializerOptions _mpacOptions = MessagePackSerializerOptions.Standard.WithCompression(MessagePackCompression.Lz4BlockArray);
        /// <summary>
        /// Serializes WriteDatasetDataAsync so the periodic loop and Dispose never write
        /// dataset.state at the same time.
        /// </summary>
        private readonly SemaphoreSlim _datasetDataSemaphore = new(1, 1);
        /// <summary>
        /// Holds the run state and the timestamp that is written about once a second. It starts as
        /// Stopped, so a new dataset with no dataset.state moves to Starting rather than Recovering
        /// in CreateAsync.
        /// </summary>
        private DatasetData _datasetData = new() { State = DatasetState.Stopped };
        /// <summary>
        /// Same values as the DatasetConfig property initializers; the whole value is replaced when
        /// dataset.config exists. PurgeAge and PurgeSize of 0 turn purging off, LateDataTolerance
        /// is in milliseconds and LateDataAge is in days.
        /// </summary>
        private DatasetConfig _datasetConfig = new()
        {
            PurgeAge = 0, PurgeSize = 0,
            LateDataTolerance = 100,
            LateDataAge = 30
        };
        /// <summary>
        /// Maps tag name to numeric id. AddTag adds the entry only after the tag's info and last
        /// point exist, so a successful lookup can index the other dictionaries.
        /// </summary>
        private readonly ConcurrentDictionary<string, uint>
            _tagIdList = [];

        /// <summary>
        /// Serializes id allocation in AddTag, so two threads adding different new names never
        /// compute the same max-plus-one id.
        /// </summary>
        private readonly SemaphoreSlim _tagAddSemaphore = new(1, 1);
        /// <summary>
        /// Tag metadata by id, persisted as tag.config and replaced by the loaded dictionary in
        /// CreateAsync. Deleted tags stay here with State -1.
        /// </summary>
        private ConcurrentDictionary<uint, TagInfo> _tagInfoList = [];
        /// <summary>
        /// Held only inside WriteTagInfoAsync, so tag.config writes from the loop, AddTagsAsync,
        /// RemoveTagsAsync and Dispose don't overlap.
        /// </summary>
        private readonly SemaphoreSlim _tagInfoSemaphore = new(1, 1);
        /// <summary>
        /// Newest stored point per tag id, persisted as tag.last. AddTVQs compares each incoming
        /// point with this entry to decide whether it is late, unchanged or a change.
        /// </summary>
        private ConcurrentDictionary<uint, BaseTVQ> _tagLastList = [];
        /// <summary>
        /// Held only inside WriteTagLastAsync, so tag.last writes don't overlap.
        /// </summary>
        private readonly SemaphoreSlim _tagDataSemaphore = new(1, 1);
        /// <summary>
        /// Data blocks keyed by file name, made of hour, partition and .data; one Block covers one
        /// hour for a group of up to 20000 tag ids.
        /// </summary>
        private readonly ConcurrentDictionary<string, Block>
            _blockList = [];

        /// <summary>
        /// Guards creation of Block instances in AddTVQ and AddLateTVQ. MaintenanceAsync holds it
        /// while deleting blocks, so creating a block and purging don't interleave.
        /// </summary>
        private readonly SemaphoreSlim _blockSemaphore = new(1, 1);

        /// <summary>
        /// Object blocks keyed by file name, one per hour with a fixed 0000 suffix; they hold the
        /// non-numeric values that object tags store by key.
        /// </summary>
        private readonly ConcurrentDictionary<string, ObjectBlock>
            _objectBlockList = [];

        /// <summary>
        /// Guards creation and activation of object blocks in GetObjectKey.
        /// </summary>
        private readonly SemaphoreSlim _objectBlockSemaphore = new(1, 1);
        /// <summary>
        /// One token shared by every background loop started in CreateAsync; Dispose cancels it
        /// before the final flush.
        /// </summary>
        private readonly CancellationTokenSource _writeLoop = new();
        /// <summary>
        /// Time of the previous fast diagnostic sample. DiagnosticFAsync divides the CPU time and
        /// read/write counts by the time elapsed since then.
        /// </summary>
        private DateTime _diagnostic = DateTime.Now;
        private readonly Process _process = Process.GetCurrentProcess();
        /// <summary>
        /// Processor time at the previous sample; the difference from the current value is the CPU
        /// used in the interval.
        /// </summary>
        private TimeSpan _cpuTime = TimeSpan.Zero;
        /// <summary>
        /// Optional; when null, tag and value notifications are skipped.
        /// </summary>
        private IMediator? _mediator;
        private ILogger _logger;
        private DirectoryInfo _directory;
        private string _dataPath;
        private string _tagConfigFilePath;
        private string _tagConfigTempPath;
        private string _tagLastFilePath;
        private string _tagLastTempPath;
        private string _datasetDataFilePath;
        private string _datasetDataTempPath;
        private string _datasetConfigFilePath;
        private string _datasetConfigTempPath;
        /// <summary>
        /// Set by any tag metadata change. TagInfoWriteLoop writes tag.config only while it is set,
        /// and WriteTagInfoAsync clears it after a write.
        /// </summary>
        private volatile bool _tagInfoDirty = false;
        private string _tagStateFilePath;
        /// <summary>
        /// Per-interval counters. DiagnosticFAsync turns each into a rate, adds it to the matching
        /// total and zeroes it.
        /// </summary>
        private long _writeCount = 0;
        private long _readCount = 0;
        private long _lateWriteCount = 0;
        /// <summary>
        /// Running totals since start, fed from the per-interval counters.
        /// </summary>
        private long _totalWrites = 0;
        private long _totalReads = 0;
        private long _totalLateWrites = 0;
        /// <summary>
        /// Dropped-point totals, incremented with Interlocked in AddTVQs for instance tags only, so
        /// system tags don't affect them.
        /// </summary>
        private long _droppedClockSkew = 0;
        private long _droppedPastPurgePoint = 0;
        private long _droppedPastLateDataAge = 0;
        /// <summary>
        /// Consecutive failure counts for each background loop. A loop adds one when an iteration
        /// throws and resets the count to 0 after a completed iteration; DiagnosticFAsync publishes
        /// each as a system tag.
        /// </summary>
        private long _datasetDataWriteFailureCount = 0;
        private long _tagInfoWriteFailureCount = 0;
        private long _tagDataWriteFailureCount = 0;
        private long _maintenanceFailureCount = 0;
        private long _diagnosticFFailureCount = 0;
        private long _diagnosticMFailureCount = 0;

        /// <summary>
        /// Returns null when dataset.config, dataset.state or tag.config exists but neither it nor
        /// its .bak can be deserialized. An exception from the tag.state migration propagates to
        /// the caller. Configuration comes first because LateDataAge decides which blocks to
        /// activate, and tag.last must be loaded before the gap markers are compared with it.
        /// </summary>
        public static async Task<Dataset?> CreateAsync(string path, ILoggerFactory loggerFactory, IMediator? mediator = null)
        {
            // The object initializer can set Path through its private setter because this code is
            // inside the class.
            var dataset = new Dataset { Path = path };
            // Resetting both sample baselines here makes the first CPU and rate samples cover the
            // time since creation.
            dataset._diagnostic = DateTime.Now;
            dataset._cpuTime = dataset._process.TotalProcessorTime;
            dataset._directory = new DirectoryInfo(dataset.Path);
            // The dataset takes the last segment of its directory path as its name, which also
            // names its logger category.
            dataset.Name = dataset._directory.Name;

            // Config files live in the dataset directory, and block files and runtime state live
            // under its data subfolder. Each written file has a .temp sibling that
            // SafeWriteToFileAsync uses for its replace step.
            dataset._dataPath = System.IO.Path.Combine(dataset.Path, "data");
            dataset._tagConfigFilePath = System.IO.Path.Combine(dataset.Path, "tag.config");
            dataset._tagConfigTempPath = System.IO.Path.Combine(dataset.Path, "tag.config.temp");
            dataset._tagLastFilePath = System.IO.Path.Combine(dataset._dataPath, "tag.last");
            dataset._tagLastTempPath = System.IO.Path.Combine(dataset._dataPath, "tag.last.temp");
            dataset._tagStateFilePath = System.IO.Path.Combine(dataset._dataPath, "tag.state");
            dataset._datasetDataFilePath = System.IO.Path.Combine(dataset._dataPath, "dataset.state");
            dataset._datasetDataTempPath = System.IO.Path.Combine(dataset._dataPath, "dataset.state.temp");
            dataset._datasetConfigFilePath = System.IO.Path.Combine(dataset.Path, "dataset.config");
            dataset._datasetConfigTempPath = System.IO.Path.Combine(dataset.Path, "dataset.config.temp");

            dataset._logger = loggerFactory.CreateLogger($"Selravo.Dataset.{dataset.Name}");
            dataset._mediator = mediator;

            var sw = Stopwatch.StartNew();
            var previousShutdownTimestamp = DateTime.MinValue;

            // Created up front because every data-side path, including tag.last and dataset.state,
            // lies under it.
            if (!Directory.Exists(dataset._dataPath))
                Directory.CreateDirectory(dataset._dataPath);

            //——— Read dataset configuration ————————————————————————————————————————————
            if (File.Exists(dataset._datasetConfigFilePath))
            {
                // A corrupt file falls back to its .bak inside SafeReadFromFileAsync. Creation
                // aborts only when both fail, rather than running with default purge and late-data
                // settings.
                var (configData, config) = await dataset.SafeReadFromFileAsync<DatasetConfig>(dataset._datasetConfigFilePath);
                if (!configData)
                {
                    dataset._logger.LogCritical("{Component} failed to initialize dataset config from {File}", Component, dataset._datasetConfigFilePath);
                    return null;
                }
                else
                    dataset._datasetConfig = config;
            }

            //——— Read dataset data file ————————————————————————————————————————————————
            if (File.Exists(dataset._datasetDataFilePath))
            {
                // dataset.state holds the state and timestamp of the previous run.
                var (datasetData, data) = await dataset.SafeReadFromFileAsync<DatasetData>(dataset._datasetDataFilePath);
                if (!datasetData)
                {
                    dataset._logger.LogCritical("{Component} failed to initialize dataset data from {File}", Component, dataset._datasetDataFilePath);
                    return null;
                }
                else
                    dataset._datasetData = data;
            }

            // The stored timestamp is the UTC time of the last dataset.state write, made about
            // once a second and again at a clean stop. It stays DateTime.MinValue for a new
            // dataset, since that is the default DatasetData timestamp. The tag gap markers below
            // start from it.
            previousShutdownTimestamp = dataset._datasetData.Timestamp;

            // A stored Stopped means the previous Dispose got as far as writing Stopped. Any other
            // stored state means the run ended before that, so the dataset reports Recovering.
            if (dataset.State == DatasetState.Stopped)
                dataset.State = DatasetState.Starting;
            else
                dataset.State = DatasetState.Recovering;

            // Transitions are collected here and written to Dataset.State in one call after that
            // tag has been registered with its labels.
            List<TVQ> stateTVQs = [new TVQ(DateTime.Now, dataset.State)];

            dataset._logger.LogInformation("{Component} {State}", Component, dataset.State);
            sw.Restart();

            //——— Migrate legacy tag.state file if present ——————————————————————————————
            if (File.Exists(dataset._tagStateFilePath))
                await dataset.MigrateTagStateAsync();
            //——— Otherwise read tag.last file ——————————————————————————————————————————
            else if (File.Exists(dataset._tagLastFilePath))
            {
                // tag.last is read as a plain Dictionary because WriteTagLastAsync writes one. On
                // failure the in-memory table stays empty, and the rebuild step further down may
                // fill it.
                var (tagData, dict) = await dataset.SafeReadFromFileAsync<Dictionary<uint, BaseTVQ>>(dataset._tagLastFilePath);
                if (tagData)
                    dataset._tagLastList = new ConcurrentDictionary<uint, BaseTVQ>(dict);
                else
                    dataset._logger.LogWarning("{Component} failed to load tag.last. Will attempt to rebuild ...", Component);
            }

            dataset._logger.LogInformation("{Component} tag last initialized: {Count} tags in {Duration}ms", Component, dataset._tagLastList.Count, sw.ElapsedMilliseconds);
            sw.Restart();

            //——— Load existing blocks ——————————————————————————————————————————————————
            var blocklist = Directory.GetFiles(dataset._dataPath, "*.data", SearchOption.TopDirectoryOnly);
            // A concurrent bag because the per-file tasks below add to it in parallel.
            var blocksToActivate = new ConcurrentBag<Block>();

            // Names start with the block hour, so ordering by name is chronological, but the tasks
            // run in parallel and the order of registration is not fixed.
            await Task.WhenAll([.. blocklist.OrderBy(e => e).Select(blockPath => Task.Run(() =>
            {
                // A failure for one file is logged and that file is skipped, so a bad name or an
                // unreadable block does not stop startup.
                try
                {
                    var file = new FileInfo(blockPath);
                    // The first dot-separated part of the name is the block hour, and appending
                    // :00 makes it parseable. For example, a file for hour 14 of some day,
                    // partition 0002, parses to 14:00 UTC that day, so its end is 15:00.
                    var blockStart = DateTime.SpecifyKind(DateTime.Parse(file.Name.Split('.')[0] + ":00"), DateTimeKind.Utc);
                    var blockEnd = blockStart.AddHours(1);
                    // Only blocks that ended within LateDataAge days are activated, since only
                    // those can still receive late points. With the default 30 days, a block that
                    // ended 31 days ago is registered but left inactive.
                    bool hasData = DateTime.UtcNow - blockEnd <= TimeSpan.FromDays(dataset._datasetConfig.LateDataAge);

                    // Existing files are opened with false; AddTVQ and AddLateTVQ pass true for
                    // blocks they create.
                    var block = new Block(blockPath, dataset._logger, false);
                    dataset._blockList[file.Name] = block;
                    if (hasData) blocksToActivate.Add(block);
                }
                catch (Exception) { dataset._logger.LogWarning("{Component} block {Path} could not be initialized", Component, blockPath); }
            }))]);

            // Activate needed blocks in parallel
            await Parallel.ForEachAsync(blocksToActivate, new ParallelOptions { MaxDegreeOfParallelism = 64 }, async (block, _) => await block.ActivateAsync());

            dataset._logger.LogInformation("{Component} blocks initialized: {Count}/{FileCount} in {Duration}ms",
                Component, dataset._blockList.LongCount(), blocklist.LongCount(), sw.ElapsedMilliseconds);

            sw.Restart();

            //——— Load existing object blocks ———————————————————————————————————————————
            var objectBlocklist = Directory.GetFiles(dataset._dataPath, "*.0000.object", SearchOption.TopDirectoryOnly);
            // Only files with the 0000 object suffix are listed, matching GetObjectBlockName; the
            // activation window is the same as for data blocks.
            var objectBlocksToActivate = new ConcurrentBag<ObjectBlock>();

            await Task.WhenAll([.. objectBlocklist.OrderBy(e => e).Select(blockPath => Task.Run(() =>
            {
                try
                {
                    var file = new FileInfo(blockPath);
                    var blockStart = DateTime.SpecifyKind(DateTime.Parse(file.Name.Split('.')[0] + ":00"), DateTimeKind.Utc);
                    var blockEnd = blockStart.AddHours(1);
                    bool hasData = DateTime.UtcNow - blockEnd <= TimeSpan.FromDays(dataset._datasetConfig.LateDataAge);

                    var block = new ObjectBlock(blockPath, dataset._logger, false);
                    dataset._objectBlockList[file.Name] = block;
                    if (hasData) objectBlocksToActivate.Add(block);
                }
                catch (Exception) { dataset._logger.LogWarning("{Component} block {Path} could not be initialized", Component, blockPath); }
            }))]);

            // Activate needed object blocks in parallel
            await Parallel.ForEachAsync(objectBlocksToActivate, new ParallelOptions { MaxDegreeOfParallelism = 64 }, async (block, _) => await block.ActivateAsync());

            // Counted after activation, so the log shows how many object blocks are active.
            long objBlockCount = dataset._objectBlockList.Values.LongCount(b => b.IsActive);
            dataset._logger.LogInformation("{Component} object blocks initialized: {Count}/{FileCount}, active: {ActiveCount} in {Duration}ms",
                Component, dataset._objectBlockList.LongCount(), objectBlocklist.LongCount(), objBlockCount, sw.ElapsedMilliseconds);

            sw.Restart();

            //——— Read tag configurations ———————————————————————————————————————————————
            if (File.Exists(dataset._tagConfigFilePath))
            {
                // tag.config is stored as the concurrent dictionary itself and becomes
                // _tagInfoList directly.
                var (configData, config) = await dataset.SafeReadFromFileAsync<ConcurrentDictionary<uint, TagInfo>>(dataset._tagConfigFilePath);
                if (!configData)
                {
                    dataset._logger.LogCritical("{Component} failed to initialize tag info from {File}", Component, dataset._tagConfigFilePath);
                    return null;
                }
                else
                {
                    dataset._tagInfoList = config;

                    // Runs one task per tag in parallel: each rebuilds that tag's name-to-id entry
                    // and adds a gap marker unless the tag is deleted.
                    await Task.WhenAll([.. dataset._tagInfoList.Keys.Select(id => Task.Run(() =>
                        {
                            var tag = dataset._tagInfoList[id];
                            var tagname = tag.Name;
                            // Ids come from tag.config, so a tag keeps the same id across
                            // restarts.
                            dataset._tagIdList[tagname] = id;

                            dataset._tagLastList.TryGetValue(id, out var taglast);
                            // The marker time t below is the shutdown stamp when that is later
                            // than lt, or lt plus one microsecond otherwise, so it always follows
                            // lt and AddTVQs takes its new-point path. The marker is still skipped
                            // if the tag's last value is already null with quality 28, or if t is
                            // at or before the purge point.
                            var lt = taglast.Timestamp;
                            // Suppose a tag's last point is at 10:05 and the previous shutdown was
                            // stamped 10:07. The gap marker goes at 10:07, so it never lands
                            // before a value that was already stored. A last point at or after
                            // the stamp puts it one microsecond (the stored resolution) later.
                            var t = lt >= previousShutdownTimestamp && lt > DateTime.MinValue ? lt.AddTicks(TimeSpan.TicksPerMicrosecond) : previousShutdownTimestamp;

                            // Unless the tag is marked as deleted, record the gap since the last shutdown
                            if ((tag.State ?? 0) != -1)
                                dataset.AddTVQs(tagname, [new TVQ(t, null, 28)]);
                        }))]);
                }
            }

            // Rebuild tag.last if tag.state is absent and tag.last is empty
            if (!File.Exists(dataset._tagStateFilePath) && dataset._tagLastList.Count == 0 && dataset._tagInfoList.Count > 0)
            {
                // Runs only when no tag.state was migrated, tag.last gave nothing and tags exist.
                // Each tag's last point is recovered from the newest block holding one, and
                // tag.last is then written.
                await dataset.RebuildTagLastAsync();
            }

            dataset._logger.LogInformation("{Component} tag info and last value initialized: {Count} tags in {Duration}ms", Component, dataset._tagInfoList.Count, sw.ElapsedMilliseconds);

            // Loops are started without being awaited. Each runs until _writeLoop is cancelled and
            // catches errors per iteration, counting them in its failure field.
            Task.Run(() => dataset.DatasetDataWriteLoop(dataset._writeLoop.Token));
            Task.Run(() => dataset.TagInfoWriteLoop(dataset._writeLoop.Token));
            Task.Run(() => dataset.TagLastWriteLoop(dataset._writeLoop.Token));
            Task.Run(() => dataset.MaintenanceLoop(dataset._writeLoop.Token));

            // System tags are registered on every start. The AddTag overload overwrites
            // description, format, units and type and clears any State, which also undeletes the
            // tag.
            dataset.AddTag("Process.Memory", "Process memory usage", "0.0", new()
            {
                { 1, "MB" }
            }, TagType.System, typeof(double));

            dataset.AddTag("Process.CPU", "Process CPU usage", "0.00", new()
            {
                { 1, "%" }
            }, TagType.System, typeof(double));

            // The labels match the numeric values of DatasetState, so stored state points display
            // by name.
            dataset.AddTag("Dataset.State", "System state", "0", new()
            {
                { 0, "Recovering" },
                { 1, "Starting" },
                { 2, "Running" },
                { 3, "Stopping" },
                { 4, "Stopped" }
            }, TagType.System, typeof(short));

            dataset.AddTag("Dataset.Size", "System storage size", "0.0", new()
            {
                { 1, "GB" }
            }, TagType.System, typeof(double));

            dataset.AddTag("System.Space.Available", "Available storage space", "0.0", new()
            {
                { 1, "GB" }
            }, TagType.System, typeof(double));

            dataset.AddTag("Dataset.Tags", "System tag count", "0", null, TagType.System, typeof(long));

            dataset.AddTag("Dataset.Reads", "System read rate", "0.0", new()
            {
                { 1, "Points/s" }
            }, TagType.System, typeof(double));

            dataset.AddTag("Dataset.Writes", "System write rate", "0.0", new()
            {
                { 1, "Points/s" }
            }, TagType.System, typeof(double));

            dataset.AddTag("Dataset.Writes.Late", "System late write rate", "0.0", new()
            {
                { 1, "Points/s" }
            }, TagType.System, typeof(double));

            dataset.AddTag("Dataset.Blocks", "Total data block count", "0", null, TagType.System, typeof(long));
            dataset.AddTag("Dataset.Blocks.Active", "Active data block count", "0", null, TagType.System, typeof(long));
            dataset.AddTag("Dataset.ObjectBlocks", "Total object block count", "0", null, TagType.System, typeof(long));
            dataset.AddTag("Dataset.ObjectBlocks.Active", "Active object block count", "0", null, TagType.System, typeof(long));

            dataset.AddTag("Time.Second", "Second component of System time", "0", null, TagType.System, typeof(int));
            dataset.AddTag("Time.Minute", "Minute component of System time", "0", null, TagType.System, typeof(int));
            dataset.AddTag("Time.Hour", "Hour component of System time", "0", null, TagType.System, typeof(int));

            // These six tags carry the consecutive-failure fields above; a value of 0 means the
            // last iteration of that loop completed.
            dataset.AddTag("Dataset.Data.Failure", "Dataset data write failure counter (0 implies healthy)", "0", null, TagType.System, typeof(long));
            dataset.AddTag("Tag.Info.Failure", "Tag info write failure counter (0 implies healthy)", "0", null, TagType.System, typeof(long));
            dataset.AddTag("Tag.Data.Failure", "Tag data write failure counter (0 implies healthy)", "0", null, TagType.System, typeof(long));
            dataset.AddTag("Maintenance.Failure", "Maintenance loop failure counter (0 implies healthy)", "0", null, TagType.System, typeof(long));
            dataset.AddTag("Diagnostic.Fast.Failure", "DiagnosticF loop failure counter (0 implies healthy)", "0", null, TagType.System, typeof(long));
            dataset.AddTag("Diagnostic.Medium.Failure", "DiagnosticM loop failure counter (0 implies healthy)", "0", null, TagType.System, typeof(long));

            // The diagnostic loops start only after their tags exist, so their first points go to
            // tags that already carry the System type, units and format.
            Task.Run(() => dataset.DiagnosticFLoop(dataset._writeLoop.Token));
            Task.Run(() => dataset.DiagnosticMLoop(dataset._writeLoop.Token));

            // Running is set after loading and registration, so Dataset.State records Starting or
            // Recovering followed by Running.
            dataset.State = DatasetState.Running;

            stateTVQs.Add(new TVQ(DateTime.Now, dataset.State));
            dataset.AddTVQs("Dataset.State", stateTVQs);

            // One immediate sample of each diagnostic, so the system tags have values before the
            // first loop interval ends.
            await dataset.DiagnosticFAsync();
            await dataset.DiagnosticMAsync();

            dataset._logger.LogInformation("{Component} {State}", Component, dataset.State);

            return dataset;
        }

        /// <summary>
        /// Order matters. It marks Stopping, stops the loops, flushes blocks and tag files, takes
        /// final diagnostic samples, then writes Stopped to dataset.state so the next CreateAsync
        /// starts with Starting. The state transitions are added afterwards and blocks are flushed
        /// again so those points reach disk. Every step blocks on the async writers.
        /// </summary>
        public void Dispose()
        {
            _datasetData.State = DatasetState.Stopping;
            _logger.LogInformation("{Component} {State}", Component, State);
            List<TVQ> stateTVQs = [new TVQ(DateTime.Now, _datasetData.State)];

            // Cancelling stops further loop iterations; a loop already inside an iteration
            // finishes it.
            _writeLoop.Cancel();
            WriteBlocks();

            WriteTagInfoAsync().GetAwaiter().GetResult();
            WriteTagLastAsync().GetAwaiter().GetResult();
            DiagnosticFAsync().GetAwaiter().GetResult();
            DiagnosticMAsync().GetAwaiter().GetResult();

            _datasetData.State = DatasetState.Stopped;
            _logger.LogInformation("{Component} {State}", Component, State);
            // This write also stamps the timestamp that the next start uses as
            // previousShutdownTimestamp.
            WriteDatasetDataAsync().GetAwaiter().GetResult();
            stateTVQs.Add(new TVQ(DateTime.Now, _datasetData.State));
            AddTVQs("Dataset.State", stateTVQs);
            // Second flush, for the Stopping and Stopped points just added to Dataset.State.
            WriteBlocks();
        }

        /// <summary>
        /// Builds the data file name from the point's hour and the tag's partition, the zero-based
        /// index of its group of 20000 ids. Tags 1 and 20000 give partition 0, and tag 20001 gives
        /// 1. So a point at 14:37 for tag 20001 goes to that day's hour-14 file ending 0001.data.
        /// The timestamp is used as given, without conversion to UTC.
        /// </summary>
        private static string GetBlockName(DateTime timestamp, uint tagId)
        {
            // Subtracting the remainder rounds down to a multiple of 20000 before dividing, which
            // equals plain unsigned integer division. Ids from AddTag start at 1, so tagId - 1
            // does not wrap.
            uint fileId = (tagId - 1 - ((tagId - 1) % 20000)) / 20000;
            return timestamp.Date.AddHours(timestamp.Hour).ToString("yyyy-MM-dd HH") + "." + fileId.ToString("0000") + ".data";
        }

        /// <summary>
        /// One object file per hour shared by all tags; the 0000 suffix is fixed, unlike the
        /// partition suffix of data blocks.
        /// </summary>
        private static string GetObjectBlockName(DateTime timestamp)
        {
            return timestamp.Date.AddHours(timestamp.Hour).ToString("yyyy-MM-dd HH") + ".0000.object";
        }

        /// <summary>
        /// Converts the older single tag.state file into tag.last plus one .last file per hour and
        /// partition, holding each tag's value at that block's end. A copy is saved as
        /// tag.state.backup first and is not deleted here. Any exception is logged and rethrown,
        /// which makes CreateAsync fail.
        /// </summary>
        private async Task MigrateTagStateAsync()
        {
            if (!File.Exists(_tagStateFilePath))
                return;

            var sw = Stopwatch.StartNew();

            _logger.LogInformation("{Component} {State}: tag.state file ...", Component, "Migrating");

            // Create backup before migration
            var backupPath = _tagStateFilePath + ".backup";
            // Overwrites a backup left by an earlier attempt, so a rerun keeps a copy of the
            // current source.
            File.Copy(_tagStateFilePath, backupPath, overwrite: true);
            _logger.LogInformation("{Component} {State}: backup created {BackupPath}", Component, "Migrating", backupPath);

            try
            {
                ConcurrentDictionary<uint, TagData> tagDataList;
                using (var fileStream = new FileStream(_tagStateFilePath, FileMode.Open, FileAccess.Read))
                    tagDataList = await MessagePackSerializer.DeserializeAsync<ConcurrentDictionary<uint, TagData>>(fileStream, _mpacOptions);

                _logger.LogInformation("{Component} {State}: last values ...", Component, "Migrating");

                // Extract tag.last dictionary once before the bucket loop (invariant)
                var tagLast = new Dictionary<uint, BaseTVQ>();
                // Only the _last field of each tag is kept for tag.last; the boundary dictionaries
                // are handled separately below.
                foreach (var kvp in tagDataList)
                    tagLast[kvp.Key] = kvp.Value._last;

                // Written with the same temp-file and replace steps as normal tag.last writes.
                await SafeWriteToFileAsync(_tagLastFilePath, _tagLastTempPath, tagLast);

                _logger.LogInformation("{Component} {State}: last values complete: {Count} in {Duration}ms", Component, "Migrating", tagLast.Count, sw.ElapsedMilliseconds);
                sw.Restart();

                // Build a combined structural map: block_last_filename -> { tagId -> boundaryValue }
                var blockBoundaries = new Dictionary<string, Dictionary<uint, BaseTVQ>>();
                int boundaryCount = 0;

                foreach (var kvp in tagDataList)
                {
                    uint tagId = kvp.Key;
                    TagData data = kvp.Value;

                    if (data._boundaries == null) continue;

                    foreach (var b in data._boundaries)
                    {
                        DateTime boundaryUtc = b.Key;
                        BaseTVQ tvq = b.Value;

                        // A boundary stamped at the end of an hour belongs to the block that
                        // starts one hour earlier. A boundary at 11:00 for tag 42 goes to
                        // partition 0's hour-10 file, which ends in 0000.last.
                        DateTime blockEnd = boundaryUtc.AddHours(-1);
                        uint fileId = (tagId - 1 - ((tagId - 1) % 20000)) / 20000;

                        // The name mirrors GetBlockName with .last instead of .data, so each file
                        // sits beside its data block.
                        string blockLastFilename = blockEnd.ToString("yyyy-MM-dd HH") + "." + fileId.ToString("0000") + ".last";

                        // Groups the boundaries of all tags by file, so each .last file is written
                        // once.
                        if (!blockBoundaries.TryGetValue(blockLastFilename, out var dict))
                        {
                            dict = [];
                            blockBoundaries[blockLastFilename] = dict;
                        }
                        dict[tagId] = tvq;
                        boundaryCount++;
                    }
                }

                _logger.LogInformation("{Component} {State}: boundary values ...", Component, "Migrating");

                // Write out each block's boundaries
                foreach (var kvp in blockBoundaries)
                {
                    string blockLastFilename = kvp.Key;
                    var tagBoundaries = kvp.Value;

                    string lastPath = System.IO.Path.Combine(_dataPath, blockLastFilename);
                    string lastTempPath = lastPath + ".temp";

                    await SafeWriteToFileAsync(lastPath, lastTempPath, tagBoundaries);
                }

                // Clean up tag.state after successful migration
                File.Delete(_tagStateFilePath);
                // Its .bak sibling is removed too, while the .backup copy made above stays. Once
                // tag.state is gone, the next start reads tag.last instead of migrating again.
                if (File.Exists(_tagStateFilePath + ".bak"))
                    File.Delete(_tagStateFilePath + ".bak");

                sw.Stop();

                _logger.LogInformation("{Component} {State}: boundary values complete: {Count} boundaries across {BlockCount} blocks in {Duration}ms",
                    Component, "Migrating", boundaryCount, blockBoundaries.Count, sw.ElapsedMilliseconds);

                // Initialize tag in-memory dictionaries
                _tagLastList = new ConcurrentDictionary<uint, BaseTVQ>(tagLast);

                _logger.LogInformation("{Component} {State}: tag.state complete", Component, "Migrating");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Component} {State}: Failed: {Error}", Component, "Migrating", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Verifies that migrated tag.last and block .last data correctly matches the original tag.state file.
        /// Uses random sampling to verify integrity without excessive overhead.
        /// </summary>
        [Obsolete]
        private async Task VerifyMigrationAsync(string backupPath, double samplePercent = 1.0)
        {
            if (!File.Exists(backupPath))
            {
                _logger.LogWarning("{Component} migration verification skipped: backup file not found at {Path}", Component, backupPath);
                return;
            }

            var sw = Stopwatch.StartNew();
            _logger.LogInformation("{Component} verifying migration integrity (sampling {SamplePercent:P0}) ...", Component, samplePercent);

            try
            {
                // Load original data from backup
                ConcurrentDictionary<uint, TagData> originalData;
                using (var fileStream = new FileStream(backupPath, FileMode.Open, FileAccess.Read))
                {
                    originalData = await MessagePackSerializer.DeserializeAsync<ConcurrentDictionary<uint, TagData>>(fileStream, _mpacOptions);
                }

                // Load new tag.last
                Dictionary<uint, BaseTVQ> migratedTagLast;
                using (var fileStream = new FileStream(_tagLastFilePath, FileMode.Open, FileAccess.Read))
                {
                    migratedTagLast = await MessagePackSerializer.DeserializeAsync<Dictionary<uint, BaseTVQ>>(fileStream, _mpacOptions);
                }

                // Verify last values: random sampling
                var random = new Random();
                var totalTags = originalData.Count;
                var sampleSize = Math.Max(1, (int)(totalTags * samplePercent));
                // Ordering by a random key shuffles the ids before Take picks the sample.
                var sampledTagIds = originalData.Keys.OrderBy(_ => random.Next()).Take(sampleSize).ToList();

                int lastErrors = 0;
                int lastChecked = 0;
                foreach (var tagId in sampledTagIds)
                {
                    lastChecked++;
                    var originalLast = originalData[tagId]._last;

                    if (!migratedTagLast.TryGetValue(tagId, out var migratedLast))
                    {
                        _logger.LogError("{Component} migration verification FAILED: Tag {TagId} missing from tag.last", Component, tagId);
                        lastErrors++;
                        continue;
                    }

                    if (!CompareTVQ(originalLast, migratedLast))
                    {
                        _logger.LogError("{Component} migration verification FAILED: Tag {TagId} last value mismatch. Original: {Original}, Migrated: {Migrated}",
                            Component, tagId, originalLast, migratedLast);
                        lastErrors++;
                        continue;
                    }
                }

                // Verify boundary values: sample random boundaries, read the target block .last file, and compare
                var allBoundaries = new List<(uint tagId, DateTime boundaryUtc, BaseTVQ tvq)>();
                // Boundaries are drawn only from the sampled tags, so a full check needs
                // samplePercent 1.0.
                foreach (var tagId in sampledTagIds)
                {
                    var tagData = originalData[tagId];
                    if (tagData._boundaries != null)
                    {
                        foreach (var b in tagData._boundaries)
                        {
                            allBoundaries.Add((tagId, b.Key, b.Value));
                        }
                    }
                }

                int totalBoundaries = allBoundaries.Count;
                var boundarySampleSize = Math.Max(1, (int)(totalBoundaries * samplePercent));
                var sampledBoundaries = allBoundaries.OrderBy(_ => random.Next()).Take(boundarySampleSize).ToList();

                // Caches each .last file after its first read, so several sampled boundaries in
                // one file cost one deserialization.
                var blockLastCache = new Dictionary<string, Dictionary<uint, BaseTVQ>>();
                int boundaryErrors = 0;
                int boundaryChecked = 0;

                foreach (var b in sampledBoundaries)
                {
                    boundaryChecked++;
                    uint tagId = b.tagId;
                    DateTime boundaryTime = b.boundaryUtc;
                    BaseTVQ originalBoundary = b.tvq;

                    // Uses the same file-name rule as MigrateTagStateAsync to find where this
                    // boundary should have been written.
                    DateTime blockEnd = boundaryTime.AddHours(-1);
                    uint fileId = (tagId - 1 - ((tagId - 1) % 20000)) / 20000;
                    string blockLastFilename = blockEnd.ToString("yyyy-MM-dd HH") + "." + fileId.ToString("0000") + ".last";
                    string lastPath = System.IO.Path.Combine(_dataPath, blockLastFilename);

                    if (!File.Exists(lastPath))
                    {
                        _logger.LogError("{Component} migration verification FAILED: Block .last file missing: {Path} for Tag {TagId} boundary at {BoundaryTime}",
                            Component, lastPath, tagId, boundaryTime);
                        boundaryErrors++;
                        continue;
                    }

                    if (!blockLastCache.TryGetValue(lastPath, out var tagBounds))
                    {
                        using (var fileStream = new FileStream(lastPath, FileMode.Open, FileAccess.Read))
                        {
                            tagBounds = await MessagePackSerializer.DeserializeAsync<Dictionary<uint, BaseTVQ>>(fileStream, _mpacOptions);
                        }
                        blockLastCache[lastPath] = tagBounds;
                    }

                    if (!tagBounds.TryGetValue(tagId, out var migratedBoundary))
                    {
                        _logger.LogError("{Component} migration verification FAILED: Tag {TagId} missing from block .last file {Path}", Component, tagId, lastPath);
                        boundaryErrors++;
                        continue;
                    }

                    if (!CompareTVQ(originalBoundary, migratedBoundary))
                    {
                        _logger.LogError("{Component} migration verification FAILED: Tag {TagId} boundary mismatch at {BoundaryTime}. Original: {Original}, Migrated: {Migrated}",
                            Component, tagId, boundaryTime, originalBoundary, migratedBoundary);
                        boundaryErrors++;
                        continue;
                    }
                }

                sw.Stop();

                if (lastErrors == 0 && boundaryErrors == 0)
                {
                    _logger.LogInformation("{Component} migration verification PASSED: {LastChecked}/{TotalTags} tags, {BoundaryChecked}/{TotalBoundaries} boundaries sampled in {Duration}ms",
                        Component, lastChecked, totalTags, boundaryChecked, totalBoundaries, sw.ElapsedMilliseconds);

                    // Delete backup after successful verification
                    try
                    {
                        File.Delete(backupPath);
                        _logger.LogInformation("{Component} backup file deleted after successful verification", Component);
                    }
                    catch (Exception deleteEx)
                    {
                        _logger.LogWarning("{Component} failed to delete backup file: {Error}", Component, deleteEx.Message);
                    }
                }
                else
                {
                    _logger.LogError("{Component} migration verification FAILED: {LastErrors}/{LastChecked} last value errors, {BoundaryErrors}/{BoundaryChecked} boundary errors. Backup retained at {BackupPath}",
                        Component, lastErrors, lastChecked, boundaryErrors, boundaryChecked, backupPath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Component} migration verification failed with exception: {Error}. Backup retained at {BackupPath}", Component, ex.Message, backupPath);
            }
        }

        /// <summary>
        /// Two points match when their timestamps differ by at most one microsecond, both values
        /// are absent or differ by at most 1e-7, and their qualities are equal. For example, 2.5
        /// and 2.50000005 match, while 2.5 and 2.5001 do not.
        /// </summary>
        [Obsolete]
        private static bool CompareTVQ(BaseTVQ a, BaseTVQ b)
        {
            // Compare timestamps with a 1 microsecond tolerance
            if (Math.Abs((a.Timestamp - b.Timestamp).TotalMicroseconds) > 1.0)
                return false;

            if (a.Value.HasValue != b.Value.HasValue)
                return false;

            if (a.Value.HasValue)
            {
                if (Math.Abs(a.Value.Value - b.Value.Value) > 0.0000001)
                    return false;
            }

            if (a.Quality != b.Quality)
                return false;

            return true;
        }

        /// <summary>
        /// Looks up each tag's boundary at the current time, one tag at a time, scanning that tag's
        /// partition blocks newest first. A tag with no stored point gets a default point at the
        /// current hour. The result is written to tag.last right away.
        /// </summary>
        private async Task RebuildTagLastAsync()
        {
            var sw = Stopwatch.StartNew();
            _logger.LogInformation("{Component} rebuilding tag.last from block files ...", Component);

            var timestampUtc = DateTime.UtcNow;
            foreach (var tagId in _tagInfoList.Keys)
            {
                var boundary = await GetBoundaryAsync(tagId, timestampUtc);
                _tagLastList[tagId] = boundary.tvq;
            }

            await WriteTagLastAsync();

            _logger.LogInformation("{Component} tag.last rebuilt: {Count} tags in {Duration}ms",
                Component, _tagLastList.Count, sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Reads and writes go through _datasetData, so the next dataset.state write carries the
        /// current state.
        /// </summary>
        public DatasetState State
        {
            get => _datasetData.State;
            private set => _datasetData.State = value;
        }
        public string Name { get; private set; }
        public string Path { get; private set; }

        [Display(Name = "Purge Age (days)")]
        public ushort PurgeAge => _datasetConfig.PurgeAge;
        /// <summary>
        /// AddTVQs discards points at or before this time, and MaintenanceAsync deletes blocks that
        /// end before it. With PurgeAge 0 it is DateTime.MinValue, so nothing counts as too old.
        /// With 90 it is the current UTC time minus 90 days, moving forward as time passes.
        /// </summary>
        public DateTime PurgePoint => _datasetConfig.PurgeAge != 0
            ? DateTime.UtcNow.AddDays(-_datasetConfig.PurgeAge)
            : DateTime.MinValue;

        [Display(Name = "Purge Size (GB)")]
        public ushort PurgeSize => _datasetConfig.PurgeSize;

        /// <summary>
        /// Each setter changes the in-memory config at once and then persists dataset.config. A
        /// failed write is only logged by SafeWriteToFileAsync, and the new value stays in effect
        /// for the running instance.
        /// </summary>
        public async Task SetPurgeAgeAsync(ushort value)
        {
            _datasetConfig.PurgeAge = value;
            await WriteDatasetConfigAsync();
        }

        public async Task SetPurgeSizeAsync(ushort value)
        {
            _datasetConfig.PurgeSize = value;
            await WriteDatasetConfigAsync();
        }

        [Display(Name = "Late Data Tolerance (ms)")]
        public uint LateDataTolerance => _datasetConfig.LateDataTolerance;
        public async Task SetLateDataToleranceAsync(uint value)
        {
            _datasetConfig.LateDataTolerance = value;
            await WriteDatasetConfigAsync();
        }

        [Display(Name = "Late Data Age (days)")]
        public ushort LateDataAge => _datasetConfig.LateDataAge;
        /// <summary>
        /// Raising the age reactivates blocks whose age falls in (previous, value] days. Going from
        /// 30 to 45 reactivates a block that ended 40 days ago but not one that ended 50 days ago.
        /// Lowering it activates nothing; MaintenanceAsync deactivates blocks older than the new
        /// age on its next hourly run.
        /// </summary>
        public async Task SetLateDataAgeAsync(ushort value)
        {
            var previous = _datasetConfig.LateDataAge;
            _datasetConfig.LateDataAge = value;
            await WriteDatasetConfigAsync();

            // If late data age increased, reactivate blocks that are now within the new window
            if (value > previous)
            {
                var currentTime = DateTime.UtcNow;

                // Reactivate data blocks
                foreach (var entry in _blockList)
                {
                    var blockAge = currentTime - entry.Value.End;
                    if (blockAge <= TimeSpan.FromDays(value) && blockAge > TimeSpan.FromDays(previous))
                    {
                        await entry.Value.ActivateAsync();

                        _logger.LogInformation(
                            "{Component} reactivated block {BlockName} for extended late data window ({Previous} -> {New} days)",
                            Component, entry.Key, previous, value);
                    }
                }

                // Reactivate object blocks
                foreach (var entry in _objectBlockList)
                {
                    var blockAge = currentTime - entry.Value.End;
                    if (blockAge <= TimeSpan.FromDays(value) && blockAge > TimeSpan.FromDays(previous))
                    {
                        await entry.Value.ActivateAsync();

                        _logger.LogInformation(
                            "{Component} reactivated object block {BlockName} for extended late data window ({Previous} -> {New} days)",
                            Component, entry.Key, previous, value);
                    }
                }
            }
        }

        public bool Debug { get; set; }
        /// <summary>
        /// Tag ids already warned about late data rejected for age; each id is warned once per
        /// process run.
        /// </summary>
        private readonly HashSet<uint> _lateDataInactiveBlockWarned = [];

        /// <summary>
        /// Returns the id for a name, creating the tag if needed. A new id is one above the highest
        /// existing id, or 1 when there is none, so ids 1, 2 and 5 give 6. Deleted tags keep their
        /// ids, so ids are not reused. The datatype is stored as Type.ToString, the form that
        /// IsObject resolves with Type.GetType.
        /// </summary>
        private uint AddTag([Required] string name, Type? datatype)
        {
            // Lock-free fast path for the common case of an existing tag.
            if (_tagIdList.TryGetValue(name, out var id))
                return id;

            _tagAddSemaphore.Wait();
            try
            {
                // Rechecked under the lock because another thread may have added the same name
                // after the first check.
                if (_tagIdList.TryGetValue(name, out id))
                    return id;

                id = _tagIdList.Count == 0 ? 1 : (_tagIdList.Values.Max() + 1);

                _tagInfoList[id] = new()
                {
                    Name = name,
                    DataType = datatype == null ? null : datatype.ToString()
                };
                _tagInfoDirty = true;

                // A last point already present for this id, such as one loaded from tag.last, is
                // kept.
                if (!_tagLastList.ContainsKey(id))
                    _tagLastList[id] = new BaseTVQ();

                // Published last, so the fast path never returns an id whose info or last entry is
                // missing.
                _tagIdList[name] = id;

                return id;
            }
            finally
            {
                _tagAddSemaphore.Release();
            }
        }

        /// <summary>
        /// Used for system tags: finds or creates the tag, then overwrites its description, format,
        /// units and type and clears State.
        /// </summary>
        private uint AddTag([Required] string name, string? description, string? format, Dictionary<short, string>? uom,
            TagType type, Type? datatype)
        {
            var id = AddTag(name, datatype);
            var tag = _tagInfoList[id];
            tag.Description = description;
            tag.Format = format;
            tag.UOM = uom;
            tag.Type = type;
            tag.State = null;

            _tagInfoDirty = true;

            return id;
        }

        /// <summary>
        /// Adds tags from supplied metadata and returns how many were added, or replaced when
        /// update is set. The supplied TagInfo object itself becomes the stored one, including its
        /// State. Both tag files are written immediately when anything changed, instead of waiting
        /// for the loops.
        /// </summary>
        public async Task<uint> AddTagsAsync(List<TagInfo> tags, bool update = false)
        {
            uint count = 0;

            foreach (var tag in tags)
            {
                // Only affects creation inside AddTag; the supplied info replaces the created
                // entry right afterwards.
                Type? type = tag.DataType == null ? null : Type.GetType(tag.DataType);

                if (!_tagIdList.ContainsKey(tag.Name))
                {
                    uint id = AddTag(tag.Name, type);
                    _tagInfoList[id] = tag;
                    count++;

                    // A notification goes out for each tag before the files are written.
                    PublishTagChanged(tag.Name, Storage.Notifications.NotificationType.Created, tag);
                }
                else
                {
                    if (update)
                    {
                        uint id = AddTag(tag.Name, type);
                        _tagInfoList[id] = tag;
                        count++;

                        PublishTagChanged(tag.Name, Storage.Notifications.NotificationType.Updated, tag);
                    }
                }
            }

            if (count > 0)
            {
                await WriteTagInfoAsync();
                await WriteTagLastAsync();
            }

            return count;
        }

        /// <summary>
        /// Throws when the name is unknown; deleted tags still resolve because they keep their map
        /// entry.
        /// </summary>
        private uint GetTag(string tag)
        {
            if (_tagIdList.ContainsKey(tag))
                return _tagIdList[tag];
            throw new Exception("Dataset " + Name + " does not contain tag " + tag);
        }

        public List<TagInfo> GetTags(TagType? type) => GetTags(null, type);

        /// <summary>
        /// Tags with any State value, including deleted ones (-1), are left out. The text filter
        /// uses string.Contains on name or description, which is case-sensitive. For example,
        /// contains "Temp" with type null returns every stateless tag whose name or description
        /// includes Temp, of any type.
        /// </summary>
        public List<TagInfo> GetTags(string? contains, TagType? type)
        {
            if (string.IsNullOrWhiteSpace(contains) && !type.HasValue)
                return [.. _tagInfoList.Values.Where(tag => !tag.State.HasValue)];
            if (string.IsNullOrWhiteSpace(contains) && type.HasValue)
                return [.. _tagInfoList.Values.Where(tag => !tag.State.HasValue && tag.Type == type)];
            if (!string.IsNullOrWhiteSpace(contains) && !type.HasValue)
                return [.. _tagInfoList.Values.Where(tag => !tag.State.HasValue &&
                    ((tag.Name.Contains(contains)) || (tag.Description != null && tag.Description.Contains(contains))))];
            return [.. _tagInfoList.Values.Where(tag => !tag.State.HasValue && tag.Type == type &&
                    ((tag.Name.Contains(contains)) || (tag.Description != null && tag.Description.Contains(contains))))];
        }

        /// <summary>
        /// Replaces a tag's metadata with info and can rename it. The stored type is reset to
        /// Instance whatever info carries, and system or deleted tags are refused. Renaming moves
        /// the same id to the new name, so block files and tag.last entries keyed by id stay with
        /// the tag.
        /// </summary>
        public void UpdateTag(string tag, TagInfo info)
        {
            var existing = GetTagInfo(tag);
            if (existing.Type == TagType.System)
                throw new Exception("System tags cannot be updated");
            if ((existing.State ?? 0) == -1)
                throw new Exception($"Dataset {Name} tag {tag} has been deleted");

            if (_tagIdList.TryGetValue(tag, out var tagId))
            {
                if (tag != info.Name)
                {
                    if (_tagIdList.ContainsKey(info.Name))
                        throw new Exception("Dataset " + Name + " already contains a tag named " + tag);

                    _ = _tagIdList.TryRemove(tag, out _);
                    _tagIdList[info.Name] = tagId;
                }

                // Restore the tag type
                info.Type = TagType.Instance;

                // info is stored as given, so fields such as LastValue come from info rather than
                // from the previous object.
                _tagInfoList[tagId] = info;
                _tagInfoDirty = true;

                PublishTagChanged(info.Name, Storage.Notifications.NotificationType.Updated, info);
            }
            else
            {
                throw new Exception("Dataset " + Name + " does not contain tag " + tag);
            }
        }

        public TagInfo GetTagInfo(string tag)
        {
            if (_tagIdList.TryGetValue(tag, out var tagId))
            {
                return _tagInfoList[tagId];
            }
            else
            {
                throw new Exception("Dataset " + Name + " does not contain tag " + tag);
            }
        }

        /// <summary>
        /// Soft delete: the tag keeps its id and history, is marked State -1 and receives a null
        /// point of quality 8 at the current UTC time. That point goes straight to AddTVQ, skipping
        /// the lateness and change checks of AddTVQs. A later AddTVQs call for the name clears the
        /// State and revives the tag.
        /// </summary>
        private void RemoveTag(string tag)
        {
            var existing = GetTagInfo(tag);
            if (existing.Type == TagType.System)
                throw new Exception("System tags cannot be removed");

            if (_tagIdList.TryGetValue(tag, out var tagId))
            {
                existing.State = -1;
                _tagInfoList[tagId] = existing;
                _tagInfoDirty = true; // <- schedule hot‑path write

                PublishTagChanged(tag, Storage.Notifications.NotificationType.Deleted);

                // Don't clear actual tag.last here - keep history for migration
                // The state = -1 marks it as deleted
                var tvq = new BaseTVQ(DateTime.UtcNow, null, 8);
                AddTVQ(tagId, tvq);
            }
            else
            {
                throw new Exception("Could not find tag " + tag + " in dataset " + Name);
            }
        }

        /// <summary>
        /// Removes names in order. An unknown or system tag throws and stops the loop, leaving
        /// earlier removals in memory without the immediate file writes below.
        /// </summary>
        public async Task RemoveTagsAsync(List<string> tags)
        {
            foreach (string tag in tags)
                RemoveTag(tag);

            await WriteTagInfoAsync();
            await WriteTagLastAsync();
        }

        /// <summary>
        /// Exceptions thrown while creating or publishing the notification are swallowed, and the
        /// returned task is not awaited.
        /// </summary>
        private void PublishTagChanged(string tagname, Storage.Notifications.NotificationType type, TagInfo? tagInfo = null)
        {
            try
            {
                var n = new Storage.Notifications.TagChangedNotification(Name, tagname, tagInfo, type, DateTime.UtcNow);
                _mediator?.Publish(n);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stores a batch of points for one tag, creating the tag if the name is new. The returned
        /// result splits the batch into accepted points and three kinds of drops. Points skipped as
        /// unchanged and points stored late both count as accepted. Sorting reorders the caller's
        /// list.
        /// </summary>
        public AddTVQsResult AddTVQs(string tag, List<TVQ> tvqs)
        {
            Type? type = null;
            int clockSkewCount = 0;
            int olderThanLastCount = 0;
            int olderThanLateDataAgeCount = 0;

            // An empty list does nothing and returns all-zero counts without creating the tag.
            if (tvqs.Count > 0)
            {
                var first = tvqs[0];
                var firstValue = first.Value;
                if (firstValue != null)
                    type = firstValue.GetType();

                // The type of the first point's value only matters when the tag is created; later
                // points are not checked against it.
                var id = AddTag(tag, type);
                var tagInfo = _tagInfoList[id];
                var isInstance = tagInfo.Type == TagType.Instance;

                // A missing entry counts as a default last point, which the first point of a new
                // tag is compared with.
                if (!_tagLastList.TryGetValue(id, out var last))
                    last = new BaseTVQ();

                var state = tagInfo.State;
                // Writing to a deleted tag revives it: State is cleared, and UpdateTag resets the
                // type to Instance, marks the metadata dirty and publishes an update.
                if (state == -1)
                {
                    tagInfo.State = null;
                    UpdateTag(tag, tagInfo);
                }
                // A tag created without a type, for example by a batch whose first value was null,
                // takes the type of this batch's first value while its last value is still null.
                if (last.Value == null && type != null && tagInfo.DataType == null)
                {
                    tagInfo.DataType = type.ToString();
                    UpdateTag(tag, tagInfo);
                }

                // Collects only points stored as changes; late-stored points are not part of the
                // notification.
                List<TVQ>? changedPoints = null;

                // Sort by timestamp
                tvqs.Sort((a, b) => a.Timestamp.CompareTo(b.Timestamp));

                //~ Don't allow tvqs that are too old
                var currentTime = DateTime.UtcNow;

                //~ Handle tvqs for obect tags
                if (IsObject(tagInfo))
                {
                    // This starts from the last value and follows each stored point; it is what
                    // the object-change test below compares against.
                    object lastValue = GetObjectValue(last);

                    // For object tags a non-null value is saved in an object block and only its
                    // key goes to the data block, while null values are stored directly.
                    foreach (var tvq in tvqs)
                    {
                        if (tvq.Value == null)
                        {
                            //~ Add bad value
                            var baseTVQ = new BaseTVQ(tvq.Timestamp, null, tvq.Quality);

                            // Lateness rule, the same in all three branches: a point at or before
                            // the last timestamp is late. Within LateDataTolerance ms it is
                            // dropped as clock skew. If older but after the purge point and within
                            // LateDataAge days, it is written to its own hour's block. Otherwise
                            // it is rejected. With defaults and last at 10:00:00.000, 09:59:59.950
                            // is 50 ms late and dropped, while 09:59:00 is 60000 ms late and
                            // stored late.
                            if (baseTVQ.Timestamp <= last.Timestamp) //~ Some TVQ points are late
                            {
                                var lateness = (last.Timestamp - baseTVQ.Timestamp).TotalMilliseconds;
                                var tolerance = _datasetConfig.LateDataTolerance;

                                // Equal timestamps count as late too. A second point with the
                                // timestamp of one just stored is 0 ms late and dropped as clock
                                // skew, so only the first of such duplicates is kept.
                                if (lateness <= tolerance) //~ Late by less than tolerance
                                {
                                    if (isInstance) Interlocked.Increment(ref _droppedClockSkew);
                                    clockSkewCount++;
                                }
                                else if (baseTVQ.Timestamp > this.PurgePoint) //~ Late by more than tolerance and less than purge age
                                {
                                    var age = currentTime - baseTVQ.Timestamp;
                                    if (age <= TimeSpan.FromDays(_datasetConfig.LateDataAge)) //~ Late by less than late data age
                                    {
                                        // ORs the lowest bit into the quality. last is not
                                        // changed, because the point is older than it.
                                        var modifiedQuality = (byte)(baseTVQ.Quality | 0b_0000_0001);
                                        var modifiedBaseTVQ = new BaseTVQ(baseTVQ.Timestamp, baseTVQ.Value, modifiedQuality);
                                        AddLateTVQ(id, modifiedBaseTVQ);
                                    }
                                    else //~ Late by more than late data age -> reject, block is inactive
                                    {
                                        if (isInstance) Interlocked.Increment(ref _droppedPastLateDataAge);
                                        olderThanLateDataAgeCount++;

                                        // HashSet.Add returns true only the first time for an id,
                                        // so each tag logs this warning at most once per run.
                                        if (_lateDataInactiveBlockWarned.Add(id))
                                            _logger.LogWarning("{Component} late data rejected for tag {Tagname}, block is inactive", Component, tag);
                                    }
                                }
                                else //~ Drop too late data
                                {
                                    if (isInstance) Interlocked.Increment(ref _droppedPastPurgePoint);
                                    olderThanLastCount++;
                                }
                            }
                            else //~ TVQ is in the future
                            {
                                // A point after the last one can still be at or before the purge
                                // point when the last point itself is older than the purge point,
                                // for example after a long gap in data.
                                if (tvq.Timestamp <= PurgePoint)
                                {
                                    olderThanLastCount++; //~ Too old (past purge point, could cascade into being stored as null)
                                }
                                else
                                {
                                    // For a null value, a change is a non-null last value or a
                                    // different quality. Repeated null points with the same
                                    // quality are skipped but still counted as accepted.
                                    if (last.Value != null || tvq.Quality != last.Quality) //~ TVQ is a change
                                    {
                                        // last and lastValue follow each stored point, so the next
                                        // point in the batch is compared with it rather than with
                                        // the value before the batch. The null resets lastValue,
                                        // so a following object always differs.
                                        last = AddTVQ(id, baseTVQ);
                                        lastValue = null;

                                        changedPoints ??= [];
                                        changedPoints.Add(tvq);
                                    }
                                }
                            }
                        }
                        else //object tag not null
                        {
                            // GetObjectKey stores the value in the object block for the point's
                            // hour and returns its key; the key, not the object, becomes the
                            // stored value.
                            var key = GetObjectKey(tvq);
                            var baseTVQ = new BaseTVQ(tvq.Timestamp, key, tvq.Quality);

                            // Same lateness rule as the null branch above.
                            if (baseTVQ.Timestamp <= last.Timestamp) //~ Some TVQ points are late
                            {
                                var lateness = (last.Timestamp - baseTVQ.Timestamp).TotalMilliseconds;
                                var tolerance = _datasetConfig.LateDataTolerance;

                                if (lateness <= tolerance) //~ Late by less than tolerance
                                {
                                    if (isInstance) Interlocked.Increment(ref _droppedClockSkew);
                                    clockSkewCount++;
                                }
                                else if (baseTVQ.Timestamp > this.PurgePoint) //~ Late by more than tolerance and less than purge age
                                {
                                    var age = currentTime - baseTVQ.Timestamp;
                                    if (age <= TimeSpan.FromDays(_datasetConfig.LateDataAge)) //~ Late by less than late data age
                                    {
                                        var modifiedQuality = (byte)(baseTVQ.Quality | 0b_0000_0001);
                                        var modifiedBaseTVQ = new BaseTVQ(baseTVQ.Timestamp, baseTVQ.Value, modifiedQuality);
                                        AddLateTVQ(id, modifiedBaseTVQ);
                                    }
                                    else //~ Late by more than late data age -> reject, block is inactive
                                    {
                                        if (isInstance) Interlocked.Increment(ref _droppedPastLateDataAge);
                                        olderThanLateDataAgeCount++;

                                        if (_lateDataInactiveBlockWarned.Add(id))
                                            _logger.LogWarning("{Component} late data rejected for tag {Tagname}, block is inactive", Component, tag);
                                    }
                                }
                                else //~ Drop too late data
                                {
                                    if (isInstance) Interlocked.Increment(ref _droppedPastPurgePoint);
                                    olderThanLastCount++;
                                }
                            }
                            else //~ TVQ is in the future
                            {
                                if (tvq.Timestamp <= PurgePoint)
                                {
                                    olderThanLastCount++; //~ Too old (past purge point, could cascade into being stored as null)
                                }
                                else
                                {
                                    // Compares objects with object.Equals rather than comparing
                                    // keys, so an equal object arriving later is treated as
                                    // unchanged.
                                    if ((!object.Equals(tvq.Value, lastValue)) || baseTVQ.Quality != last.Quality) //~ TVQ is a change
                                    {
                                        last = AddTVQ(id, baseTVQ);
                                        // lastValue keeps the incoming object, so later points are
                                        // compared with it without looking the key up again.
                                        lastValue = tvq.Value;

                                        changedPoints ??= [];
                                        changedPoints.Add(tvq);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    //~ Handle tvqs for normal tags
                    foreach (var tvq in tvqs)
                    {
                        // Numeric and boolean values are stored as double. Conversion uses the
                        // invariant culture, so the string "1.5" becomes 1.5 whatever the server
                        // locale.
                        double? value = null;
                        try
                        {
                            value = tvq.Value == null ? null : Convert.ToDouble(tvq.Value, CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                            // A value that cannot be converted is stored as null with its original
                            // quality, rather than failing the batch.
                            _logger.LogWarning("{Component} value of tag {Tagname} at {Timestamp} cannot be converted to double. \"{Value}\" will be set to null.",
                                Component, tag, tvq.Timestamp, tvq.Value);
                        }
                        var baseTVQ = new BaseTVQ(tvq.Timestamp, value, tvq.Quality);

                        // Same lateness rule as for object points.
                        if (baseTVQ.Timestamp <= last.Timestamp) //~ Some TVQ points are late
                        {
                            var lateness = (last.Timestamp - baseTVQ.Timestamp).TotalMilliseconds;
                            var tolerance = _datasetConfig.LateDataTolerance;

                            if (lateness <= tolerance) //~ Late by less than tolerance
                            {
                                if (isInstance) Interlocked.Increment(ref _droppedClockSkew);
                                clockSkewCount++;
                            }
                            else if (baseTVQ.Timestamp > this.PurgePoint) //~ Late by more than tolerance and less than purge age
                            {
                                var age = currentTime - baseTVQ.Timestamp;
                                if (age <= TimeSpan.FromDays(_datasetConfig.LateDataAge)) //~ Late by less than late data age
                                {
                                    var modifiedQuality = (byte)(baseTVQ.Quality | 0b_0000_0001);
                                    var modifiedBaseTVQ = new BaseTVQ(baseTVQ.Timestamp, baseTVQ.Value, modifiedQuality);
                                    AddLateTVQ(id, modifiedBaseTVQ);
                                }
                                else //~ Late by more than late data age -> reject, block is inactive
                                {
                                    if (isInstance) Interlocked.Increment(ref _droppedPastLateDataAge);
                                    olderThanLateDataAgeCount++;

                                    if (_lateDataInactiveBlockWarned.Add(id))
                                        _logger.LogWarning("{Component} late data rejected for tag {Tagname}, block is inactive", Component, tag);
                                }
                            }
                            else //~ Drop too late data
                            {
                                if (isInstance) Interlocked.Increment(ref _droppedPastPurgePoint);
                                olderThanLastCount++;
                            }
                        }
                        else //~ TVQ is in the future
                        {
                            // With PurgeAge 0 the purge point is DateTime.MinValue, so this branch
                            // does not trigger.
                            if (baseTVQ.Timestamp <= PurgePoint)
                            {
                                olderThanLastCount++; //~ Too old
                            }
                            else
                            {
                                // Change test on the double value and the quality; nullable
                                // comparison treats two nulls as equal. For example, with last
                                // 20.0 and some quality, an incoming 20.0 with the same quality is
                                // skipped and 20.1 is stored.
                                if (value != last.Value || baseTVQ.Quality != last.Quality) //~ TVQ is a change
                                {
                                    last = AddTVQ(id, baseTVQ);

                                    changedPoints ??= [];
                                    changedPoints.Add(tvq);
                                }
                            }
                        }
                    }
                }

                //~ Publish notification that TVQs were added to the server
                if (changedPoints?.Count > 0)
                {
                    // Publish is not awaited and synchronous exceptions are swallowed, so a
                    // handler cannot fail the write.
                    try
                    {
                        var n = new Storage.Notifications.TVQsAddedNotification(Name, tag, changedPoints);
                        _mediator?.Publish(n);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Accepted is the batch size minus the three drop counts. For example, 10 points with
            // 2 skew drops, 1 past-purge drop and 0 past-age drops give 7 accepted, even if some
            // of those 7 were skipped as unchanged.
            return new AddTVQsResult(tvqs.Count - clockSkewCount - olderThanLastCount - olderThanLateDataAgeCount, clockSkewCount, olderThanLastCount, olderThanLateDataAgeCount);
        }

        /// <summary>
        /// Writes the same null point to every non-deleted instance tag, one AddTVQs call per tag,
        /// so each goes through the usual lateness and change checks. System and deleted tags are
        /// skipped.
        /// </summary>
        public void AddNullTVQs(DateTime timestamp, byte quality)
        {
            var tvqs = new List<TVQ>() { new(timestamp, null, quality) };

            // Keys are copied first, so tags added during the loop don't affect it.
            var tags = _tagInfoList.Keys.ToList();
            foreach (uint id in tags)
            {
                var tagInfo = _tagInfoList[id];

                if (tagInfo.Type == TagType.Instance && tagInfo.State != -1)
                {
                    string tagname = tagInfo.Name;

                    AddTVQs(tagname, tvqs);
                }
            }
        }

        /// <summary>
        /// Makes a point the tag's current value by updating tag.last, the display fields of the
        /// tag's metadata and the hour block for the point. It returns the point so callers can
        /// keep it as their running last. Each call counts one write for the rate diagnostic.
        /// </summary>
        private BaseTVQ AddTVQ(uint id, BaseTVQ tvq)
        {
            _tagLastList[id] = tvq;
            if (_tagInfoList.TryGetValue(id, out var tagInfo))
            {
                tagInfo.LastValue = tvq.Value;
                tagInfo.LastQuality = tvq.Quality;
                // The quality byte is also stored as status text through Quality, so readers of
                // the metadata get it in readable form.
                tagInfo.LastStringQuality = new Quality(tvq.Quality).Status.ToString();
                tagInfo.LastTimestamp = tvq.Timestamp;
                // For object tags the key is turned back into the object to build the display
                // string; other tags are formatted with the tag's format.
                if (IsObject(tagInfo) && tvq.Value is not null)
                {
                    var value = GetObjectValue(tvq);

                    tagInfo.LastStringValue = value?.ToString();
                }
                else
                {
                    tagInfo.LastStringValue = TagValueFormatter.Format(tagInfo, tvq.Value);
                }
            }

            string blockName = GetBlockName(tvq.Timestamp, id);
            string blockPath = System.IO.Path.Combine(this.Path, "data", blockName);

            // Double-checked creation: a lock-free lookup, then a recheck under _blockSemaphore,
            // so concurrent writers for the same new hour share one Block.
            _blockList.TryGetValue(blockName, out Block? block);
            if (block == null)
            {
                _blockSemaphore.Wait();
                try
                {
                    if (!_blockList.TryGetValue(blockName, out block))
                    {
                        block = new Block(blockPath, _logger, true);
                        _blockList.TryAdd(blockName, block);
                    }
                }
                finally
                {
                    _blockSemaphore.Release();
                }
            }

            block.AddTVQ(id, tvq);
            _writeCount++;
            return tvq;
        }

        /// <summary>
        /// Writes an older point into its own hour's block through Block.AddLateTVQ, leaving the
        /// tag's last point and metadata unchanged. The block is created if that hour has none.
        /// </summary>
        private void AddLateTVQ(uint id, BaseTVQ tvq)
        {
            string blockName = GetBlockName(tvq.Timestamp, id);
            string blockPath = System.IO.Path.Combine(this.Path, "data", blockName);

            _blockList.TryGetValue(blockName, out Block? block);
            if (block == null)
            {
                _blockSemaphore.Wait();
                try
                {
                    if (!_blockList.TryGetValue(blockName, out block))
                    {
                        block = new Block(blockPath, _logger, true);
                        _blockList.TryAdd(blockName, block);
                    }
                }
                finally
                {
                    _blockSemaphore.Release();
                }
            }

            block.AddLateTVQ(id, tvq);
            _lateWriteCount++;
        }

        // A tag is an object tag unless its datatype is int, bool, double, or float or any of each of their nullable types
        private bool IsObject(TagInfo tagInfo)
        {
            if (tagInfo.DataType == null)
                return false;

            // DataType holds Type.ToString output, which for these core types, including their
            // Nullable forms, resolves without an assembly name.
            Type? type = Type.GetType(tagInfo.DataType);

            if (type == typeof(double?))
                return false;
            if (type == typeof(double))
                return false;
            if (type == typeof(bool?))
                return false;
            if (type == typeof(bool))
                return false;
            if (type == typeof(int?))
                return false;
            if (type == typeof(int))
                return false;
            if (type == typeof(sbyte?))
                return false;
            if (type == typeof(sbyte))
                return false;
            if (type == typeof(byte?))
                return false;
            if (type == typeof(byte))
                return false;
            if (type == typeof(short?))
                return false;
            if (type == typeof(short))
                return false;
            if (type == typeof(ushort?))
                return false;
            if (type == typeof(ushort))
                return false;
            if (type == typeof(uint?))
                return false;
            if (type == typeof(uint))
                return false;
            if (type == typeof(long?))
                return false;
            if (type == typeof(long))
                return false;
            if (type == typeof(ulong?))
                return false;
            if (type == typeof(ulong))
                return false;
            if (type == typeof(float?))
                return false;
            if (type == typeof(float))
                return false;
            return true;
        }

        /// <summary>
        /// Will return the key of the object. If the object is not yet in the dictionary, it will return a new key and add the object to the new block.
        /// </summary>
        private uint GetObjectKey(TVQ tvq)
        {
            string blockName = GetObjectBlockName(tvq.Timestamp);
            string blockPath = System.IO.Path.Combine(this.Path, "data", blockName);

            _objectBlockList.TryGetValue(blockName, out ObjectBlock? block);
            if (block == null)
            {
                _objectBlockSemaphore.Wait();
                try
                {
                    if (!_objectBlockList.TryGetValue(blockName, out block))
                    {
                        block = new ObjectBlock(blockPath, _logger, true);
                        // If another path added the name meanwhile, the instance already stored is
                        // used.
                        if (!_objectBlockList.TryAdd(blockName, block))
                            block = _objectBlockList[blockName];
                    }
                }
                finally
                {
                    _objectBlockSemaphore.Release();
                }
            }

            // A block left inactive at startup or deactivated by maintenance is activated before
            // adding. The recheck under the lock keeps two writers from activating it twice.
            if (!block.IsActive)
            {
                _objectBlockSemaphore.Wait();
                try
                {
                    if (!block.IsActive)
                        block.ActivateAsync().GetAwaiter().GetResult();
                }
                finally
                {
                    _objectBlockSemaphore.Release();
                }
            }

            // Blocks on the async add, so AddTVQs stays synchronous.
            uint key = block.AddAsync(tvq.Value).GetAwaiter().GetResult();
            return key;
        }

        /// <summary>
        /// Returns null for a null key, or when no object block exists for the point's hour. The
        /// stored value is cast to uint to get the key.
        /// </summary>
        private object? GetObjectValue(BaseTVQ tvq)
        {
            if (tvq.Value is null)
                return null;

            string blockName = GetObjectBlockName(tvq.Timestamp);

            _objectBlockList.TryGetValue(blockName, out ObjectBlock? block);
            if (block == null) return null;

            return block.Get((uint)tvq.Value);
        }

        /// <summary>
        /// Returns the in-memory last point without touching disk, and throws for an unknown name.
        /// For object tags the key is resolved through GetObjectTVQs, which keeps a
        /// DateTime.MinValue point as it is.
        /// </summary>
        public TVQ GetTVQ(string tag)
        {
            uint id = GetTag(tag);
            var tagInfo = GetTagInfo(tag);

            _ = _tagLastList.TryGetValue(id, out var last);

            _readCount++;

            if (IsObject(tagInfo))
                return GetObjectTVQs([last]).LastOrDefault();

            return new TVQ(last.Timestamp, last.Value, last.Quality);
        }

        /// <summary>
        /// Start and end are the same instant. An empty result yields GetBeginningOfTime; otherwise
        /// the last point returned for the range is used.
        /// </summary>
        public async Task<TVQ> GetTVQAsync(string tag, DateTime timestamp)
        {
            var tvqs = await GetTVQsAsync(tag, timestamp, timestamp);
            // Counts one read on top of the points already counted in GetBaseTVQsAsync.
            _readCount++;
            return tvqs.Count == 0
                ? GetBeginningOfTime()
                : tvqs.Last();
        }

        /// <summary>
        /// Gathers stored points for a range from the tag's partition blocks, starting at the end
        /// of the newest block that holds a value before the start hour. It puts the boundary value
        /// first when nothing is found at the start. Times are converted to UTC, and an end before
        /// the start collapses the range to the start instant.
        /// </summary>
        private async Task<List<BaseTVQ>> GetBaseTVQsAsync(string tag, DateTime start, DateTime end)
        {
            uint id = GetTag(tag);
            var startUtc = start.ToUniversalTime();
            var endUtc = end < start ? startUtc : end.ToUniversalTime();

            var tvqs = new List<BaseTVQ>();
            var tasks = new List<Task<List<BaseTVQ>>>();

            // Start at the block holding the last value before the requested range
            var blockStart = startUtc.Date.AddHours(startUtc.Hour);
            // GetBoundaryAsync does not return null. With no earlier data it returns the start
            // hour itself, so the scan begins there.
            var boundary = await GetBoundaryAsync(id, blockStart);
            if (boundary != null)
                blockStart = boundary.boundaryUtc;

            // One query per existing hour block, run concurrently; hours without a block are
            // skipped. For example, start 10:30, end 12:15 and a boundary block ending 10:00 give
            // queries for the 10:00, 11:00 and 12:00 blocks.
            while (blockStart < endUtc)
            {
                string blockName = GetBlockName(blockStart, id);
                if (_blockList.TryGetValue(blockName, out var block))
                    tasks.Add(block.GetTVQs(id, startUtc, endUtc));
                blockStart = blockStart.AddHours(1);
            }

            await Task.WhenAll(tasks);
            // Results are appended in hour order because the tasks were created in that order.
            foreach (var task in tasks)
                tvqs.AddRange(task.Result);

            // When the first point is after the start, or there is none, the boundary point is
            // inserted first so the series has a value at its start.
            if (tvqs.Count == 0 || tvqs.First().Timestamp > startUtc)
            {
                var startBoundary = await GetBoundaryAsync(id, startUtc);
                if (startBoundary != null)
                    tvqs.Insert(0, startBoundary.tvq);
            }

            // Every returned point, including an inserted boundary, counts toward the read rate.
            _readCount += tvqs.Count;
            return tvqs;
        }

        public async Task<List<TVQ>> GetTVQsAsync(string tag, DateTime start, DateTime end)
        {
            var tagInfo = GetTagInfo(tag);
            var baseTvqs = await GetBaseTVQsAsync(tag, start, end);
            if (IsObject(tagInfo))
                return GetObjectTVQs(baseTvqs);
            return [.. baseTvqs.Select(tvq => new TVQ(tvq.Timestamp, tvq.Value, tvq.Quality))];
        }

        /// <summary>
        /// Turns stored keys back into objects, hour by hour, using the object block for each
        /// point's hour. A leading point at DateTime.MinValue is passed through unchanged, and
        /// other MinValue points are left out. Where an hour has no object block, non-null keys
        /// come back as a fixed prefix followed by the key.
        /// </summary>
        private List<TVQ> GetObjectTVQs(List<BaseTVQ> tvqs)
        {
            List<TVQ> list = [];
            if (tvqs.Count == 0)
                return list;

            var first = tvqs.First();
            if (first.Timestamp == DateTime.MinValue)
                list.Add(new TVQ(first.Timestamp, first.Value, first.Quality));
            var actual = tvqs.Where(tvq => tvq.Timestamp != DateTime.MinValue);
            if (actual.Any())
            {
                var start = actual.Min(tvq => tvq.Timestamp);
                var end = tvqs.Max(tvq => tvq.Timestamp);

                var objectBlockStart = start.Date.AddHours(start.Hour);
                // Walks hours from the hour of the first real point up to the latest timestamp
                // inclusive, so each point falls into exactly one [hour, hour+1) window.
                while (objectBlockStart <= end)
                {
                    string id = GetObjectBlockName(objectBlockStart);
                    var tagTVQsInBlock = tvqs.Where(tvq => tvq.Timestamp >= objectBlockStart && tvq.Timestamp < objectBlockStart.AddHours(1));
                    if (_objectBlockList.TryGetValue(id, out var block))
                    {
                        foreach (var tvq in tagTVQsInBlock)
                        {
                            if (tvq.Value is null)
                            {
                                list.Add(new TVQ(tvq.Timestamp, null, tvq.Quality));
                            }
                            else
                            {
                                var obj = block.Get((uint)tvq.Value);
                                list.Add(new TVQ(tvq.Timestamp, obj, tvq.Quality));
                            }
                        }
                    }
                    else
                    {
                        foreach (var tvq in tagTVQsInBlock)
                        {
                            if (tvq.Value is null)
                            {
                                list.Add(new TVQ(tvq.Timestamp, null, tvq.Quality));
                            }
                            else
                            {
                                list.Add(new TVQ(tvq.Timestamp, "e1-" + tvq.Value, tvq.Quality));
                            }
                        }
                    }
                    objectBlockStart = objectBlockStart.AddHours(1);
                }
            }
            return list;
        }

        /// <summary>
        /// Finds a tag's most recent point before the hour containing timestampUtc. Partition
        /// blocks ending at or before that hour are asked newest first, and the first non-null
        /// GetLastAsync result wins, paired with that block's End. For 10:45 the hour is 10:00, so
        /// a block whose End is 10:00 is tried first. With none, it returns the hour and a default
        /// point.
        /// </summary>
        internal async Task<BoundaryTVQ> GetBoundaryAsync(uint tagId, DateTime timestampUtc)
        {
            var hourBoundary = timestampUtc.Date.AddHours(timestampUtc.Hour);
            uint partition = (tagId - 1 - ((tagId - 1) % 20000)) / 20000;

            // Only blocks of the tag's partition are asked, since block names carry the partition.
            var blocks = _blockList.Values
                .Where(b => b.End <= hourBoundary && b.Partition == partition)
                .OrderByDescending(b => b.End)
                .ToList();

            foreach (var block in blocks)
            {
                var last = await block.GetLastAsync(tagId);
                if (last != null)
                {
                    return new BoundaryTVQ(block.End, last.Value);
                }
            }

            return new BoundaryTVQ(hourBoundary, new BaseTVQ());
        }

        /// <summary>
        /// Placeholder point at DateTime.MinValue with no value and quality 0, returned for reads
        /// that find nothing.
        /// </summary>
        public TVQ GetBeginningOfTime()
        {
            return new(DateTime.MinValue.ToUniversalTime(), null, 0);
        }

        /// <summary>
        /// Either leaves the old content or installs the complete new content. It serializes,
        /// checks that the bytes deserialize, writes and flushes a temp file, then File.Replace
        /// swaps it in and keeps the previous content as .bak. With no target, the temp file is
        /// moved into place. Failures are logged here rather than thrown, and after a one-second
        /// pause the temp file is removed.
        /// </summary>
        private async Task SafeWriteToFileAsync<T>(string targetPath, string tempPath, T dataToWrite)
        {
            try
            {
                // Serialize and deserialize to verify round-trip before any disk write.
                // A serialization/deserialization mismatch means the object contains
                // un-serializable derived types (e.g. a subclassed ConcurrentDictionary);
                // writing and then overwriting the original file with header-only data would
                // cause total data loss, so we abort and keep the existing files intact.
                byte[] serialized;
                try
                {
                    serialized = MessagePackSerializer.Serialize(dataToWrite, _mpacOptions);
                }
                catch (Exception serEx)
                {
                    _logger.LogError("{Component} serialization failed for '{TargetPath}': {Exception}. Write aborted to protect existing data.",
                        Component, targetPath, serEx.Message);
                    return;
                }
                try
                {
                    MessagePackSerializer.Deserialize<T>(serialized, _mpacOptions);
                }
                catch (Exception deserEx)
                {
                    _logger.LogError("{Component} serialization verification FAILED for '{TargetPath}' ({ByteCount} bytes): {Exception}. Write aborted to protect existing data.",
                        Component, targetPath, serialized.Length, deserEx.Message);
                    return;
                }

                // FileShare.None and the flush to disk leave a complete temp file on disk before
                // the target is replaced.
                using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.SequentialScan))
                {
                    await fileStream.WriteAsync(serialized);
                    fileStream.Flush(flushToDisk: true);
                }

                // The .bak left by File.Replace is the fallback that SafeReadFromFileAsync uses
                // when the target cannot be deserialized.
                if (File.Exists(targetPath))
                    File.Replace(tempPath, targetPath, targetPath + ".bak");
                else
                    File.Move(tempPath, targetPath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("{Component} failed to safely write file '{TargetPath}': {Exception}", Component, targetPath, ex.Message);

                await Task.Delay(1000);
                try
                {
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
                catch (Exception delEx)
                {
                    _logger.LogWarning("{Component} failed to cleanup temporary file '{TempPath}' after write failure for '{TargetPath}'. Error: {Exception}", Component, tempPath, targetPath, delEx.Message);
                }
            }
        }

        /// <summary>
        /// Returns (true, data) on success. When deserialization fails it tries the .bak copy and,
        /// if that works, copies it over the target before returning its data. Only MessagePack
        /// serialization errors are handled here; other exceptions, such as a missing or locked
        /// file, reach the caller.
        /// </summary>
        private async Task<(bool, T)> SafeReadFromFileAsync<T>(string targetPath)
        {
            try
            {
                using (var filestream = new FileStream(targetPath, FileMode.Open, FileAccess.Read))
                {
                    var d = await MessagePackSerializer.DeserializeAsync<T>(filestream, _mpacOptions);
                    return (true, d);
                }
            }
            catch (MessagePackSerializationException ex)
            {
                // The inner exception text is appended so the log shows the underlying cause.
                var error = ex.InnerException != null ? ex.Message + " " + ex.InnerException.Message : ex.Message;
                string backupPath = targetPath + ".bak";

                if (!File.Exists(backupPath))
                {
                    _logger.LogWarning("{Component} failed to deserialize '{File}': {Error}. No backup available.", Component, targetPath, error);
                    return (false, default);
                }

                _logger.LogWarning("{Component} failed to deserialize '{File}': {Error}. Attempting restore from backup ...", Component, targetPath, error);
                try
                {
                    T data;
                    using (var filestream = new FileStream(backupPath, FileMode.Open, FileAccess.Read))
                    {
                        data = await MessagePackSerializer.DeserializeAsync<T>(filestream, _mpacOptions);
                    }
                    // Restoring the target from .bak lets the next read succeed directly.
                    File.Copy(backupPath, targetPath, true);
                    _logger.LogInformation("{Component} '{File}' restored from backup.", Component, targetPath);
                    return (true, data);
                }
                catch (MessagePackSerializationException ex2)
                {
                    var error2 = ex2.InnerException != null ? ex2.Message + " " + ex2.InnerException.Message : ex2.Message;
                    _logger.LogWarning("{Component} failed to deserialize backup '{File}': {Error}", Component, backupPath, error2);
                    return (false, default);
                }
            }
        }

        /// <summary>
        /// Flushes every data block and then every object block synchronously, over snapshot arrays
        /// so concurrent additions don't disturb the loops. A failing block is logged and the rest
        /// are still written.
        /// </summary>
        private void WriteBlocks()
        {
            foreach (var block in _blockList.Values.ToArray())
            {
                try
                {
                    block.WriteAsync().GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("{Component} block write failed during shutdown for {Path}: {Error}", Component, block, ex.Message);
                }
            }
            foreach (var block in _objectBlockList.Values.ToArray())
            {
                try
                {
                    block.WriteAsync().GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("{Component} object block write failed during shutdown for {Path}: {Error}", Component, block, ex.Message);
                }
            }
        }

        private async Task WriteDatasetConfigAsync()
        {
            await SafeWriteToFileAsync(_datasetConfigFilePath, _datasetConfigTempPath, _datasetConfig);
        }
        /// <summary>
        /// Stamps the current UTC time before each write; the next CreateAsync uses that stamp as
        /// the shutdown time for gap markers.
        /// </summary>
        private async Task WriteDatasetDataAsync()
        {
            // WaitAsync gets CancellationToken.None, so the cancellation Dispose triggers does not
            // stop this write from taking the lock.
            await _datasetDataSemaphore.WaitAsync(CancellationToken.None);
            try
            {
                _datasetData.Timestamp = DateTime.UtcNow;
                await SafeWriteToFileAsync(_datasetDataFilePath, _datasetDataTempPath, _datasetData);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("{Component} error preparing dataset data for write at {Timestamp}: {Exception}", Component, DateTime.UtcNow.ToLocalTime(), ex.Message);
                return;
            }
            finally
            {
                _datasetDataSemaphore.Release();
            }
        }
        /// <summary>
        /// Writes dataset.state about once a second until cancelled. Cancellation surfaces as
        /// OperationCanceledException from the delay, outside the inner try, and ends the loop.
        /// </summary>
        private async Task DatasetDataWriteLoop(CancellationToken cancellationToken)
        {
            //~ Start write task
            var sw = Stopwatch.StartNew();
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        sw.Restart();
                        await WriteDatasetDataAsync();
                        _datasetDataWriteFailureCount = 0;
                        sw.Stop();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning("{Component} data write failed: {Error}", Component, ex.Message);
                        _datasetDataWriteFailureCount++;
                    }

                    await Task.Delay(TimeSpan.FromMilliseconds(1000), cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("{Component} data write loop controlled shutdown in {Duration}ms", Component, sw.ElapsedMilliseconds);
            }
        }

        private async Task WriteTagInfoAsync()
        {
            await _tagInfoSemaphore.WaitAsync(CancellationToken.None);
            try
            {
                await SafeWriteToFileAsync(_tagConfigFilePath, _tagConfigTempPath, _tagInfoList);
                _tagInfoDirty = false;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("{Component} error preparing tag info for write: {Exception}", Component, ex.Message);
                return;
            }
            finally
            {
                _tagInfoSemaphore.Release();
            }
        }

        /// <summary>
        /// Checks once a second and writes tag.config only while the dirty flag is set.
        /// </summary>
        private async Task TagInfoWriteLoop(CancellationToken cancellationToken)
        {
            //~ Start write task
            var sw = Stopwatch.StartNew();
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        if (_tagInfoDirty)
                        {
                            sw.Restart();
                            await WriteTagInfoAsync();
                            _tagInfoWriteFailureCount = 0;
                            sw.Stop();
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning("{Component} tag info write failed: {Error}", Component, ex.Message);
                        _tagInfoWriteFailureCount++;
                    }

                    await Task.Delay(TimeSpan.FromMilliseconds(1000), cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("{Component} tag info write loop controlled shutdown in {Duration}ms", Component, sw.ElapsedMilliseconds);
            }
        }

        private async Task WriteTagLastAsync()
        {
            await _tagDataSemaphore.WaitAsync(CancellationToken.None);
            try
            {
                // Copies the table into a plain Dictionary, the type CreateAsync reads back,
                // before serializing.
                var dict = new Dictionary<uint, BaseTVQ>(_tagLastList);
                await SafeWriteToFileAsync(_tagLastFilePath, _tagLastTempPath, dict);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("{Component} error writing tag last: {Exception}", Component, ex.Message);
                return;
            }
            finally
            {
                _tagDataSemaphore.Release();
            }
        }

        /// <summary>
        /// Rewrites tag.last once a second whether or not anything changed.
        /// </summary>
        private async Task TagLastWriteLoop(CancellationToken cancellationToken)
        {
            //~ Start write task
            var sw = Stopwatch.StartNew();
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        sw.Restart();
                        await WriteTagLastAsync();
                        _tagDataWriteFailureCount = 0;
                        sw.Stop();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning("{Component} tag last write failed: {Error}", Component, ex.Message);
                        _tagDataWriteFailureCount++;
                    }

                    await Task.Delay(TimeSpan.FromMilliseconds(1000), cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("{Component} tag last write loop controlled shutdown in {Duration}ms", Component, sw.ElapsedMilliseconds);
            }
        }

        /// Maintenance
        private async Task MaintenanceAsync()
        {
            var tvqs = new List<TVQ>() { new(DateTime.Now, Size) };
            var purgepoint = PurgePoint;

            // Held across both purge passes, so AddTVQ and AddLateTVQ wait when they need to
            // create a block while entries are being removed.
            await _blockSemaphore.WaitAsync(CancellationToken.None);

            try
            {
                //~ Delete old files
                if (_datasetConfig.PurgeAge > 0)
                {
                    foreach (var entry in _blockList.ToArray())
                    {
                        // Strictly before the purge point, so a block ending exactly at it is
                        // kept.
                        if (entry.Value.End < purgepoint)
                        {
                            entry.Value.Delete();
                            _ = _blockList.TryRemove(entry.Key, out _);
                        }
                    }
                    foreach (var entry in _objectBlockList.ToArray())
                    {
                        if (entry.Value.End < purgepoint)
                        {
                            entry.Value.Delete();
                            _ = _objectBlockList.TryRemove(entry.Key, out _);
                        }
                    }
                }
                //~ Check file size
                if (_datasetConfig.PurgeSize > 0)
                {
                    double? currentSize = Size;
                    // Deletes the oldest hour of data and object blocks on each pass and rechecks
                    // the size until it is within PurgeSize GB or no data block remains. Size counts
                    // every file in the data directory.
                    while (currentSize > _datasetConfig.PurgeSize && !_blockList.IsEmpty)
                    {
                        // Min picks the earliest End, and the Where collects every data block with
                        // that End across partitions; object blocks with the same End are removed
                        // with them.
                        purgepoint = _blockList.Min(b => b.Value.End);
                        var files = _blockList.Where(b => b.Value.End == purgepoint).ToArray();
                        foreach (var entry in files)
                        {
                            entry.Value.Delete();
                            _ = _blockList.TryRemove(entry.Key, out _);
                        }
                        var objectfiles = _objectBlockList.Where(b => b.Value.End == purgepoint).ToArray();
                        foreach (var entry in objectfiles)
                        {
                            entry.Value.Delete();
                            _ = _objectBlockList.TryRemove(entry.Key, out _);
                        }
                        currentSize = Size;
                    }
                }
            }
            finally
            {
                _blockSemaphore.Release();
            }

            //~ Get size
            tvqs.Add(new(DateTime.Now, Size));
            // Two samples, before and after purging, so a purge shows up as a drop in
            // Dataset.Size.
            AddTVQs("Dataset.Size", tvqs);

            //~ Deactivate blocks older than late data age to stop write loops (hold last value in memory)
            var currentTime = DateTime.UtcNow;
            // Uses the same age limit as AddTVQs for late points, so only blocks that can no
            // longer receive late data are deactivated. With 30 days, a block that ended 30.5 days
            // ago is deactivated.
            var maxAge = TimeSpan.FromDays(_datasetConfig.LateDataAge);

            // Check data blocks
            var dataBlocks = _blockList.ToArray();
            foreach (var entry in dataBlocks)
            {
                var blockAge = currentTime - entry.Value.End;
                if (blockAge > maxAge)
                {
                    entry.Value.Deactivate();

                    _logger.LogDebug(
                        "{Component} stopped write loop for inactive block {BlockName}, age: {Days:F1} days",
                        Component, entry.Key, blockAge.TotalDays);
                }
            }

            // Check object blocks
            var objectBlocks = _objectBlockList.ToArray();
            foreach (var entry in objectBlocks)
            {
                var blockAge = currentTime - entry.Value.End;
                if (blockAge > maxAge)
                {
                    entry.Value.Deactivate();

                    _logger.LogDebug(
                        "{Component} stopped write loop for inactive object block {BlockName}, age: {Days:F1} days",
                        Component, entry.Key, blockAge.TotalDays);
                }
            }
        }

        /// <summary>
        /// Runs maintenance once at start and then every hour (3,600,000 ms). Errors are counted in
        /// _maintenanceFailureCount and don't stop the loop.
        /// </summary>
        private async Task MaintenanceLoop(CancellationToken cancellationToken)
        {
            //~ Start maintenance task
            var sw = Stopwatch.StartNew();
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        sw.Restart();
                        await MaintenanceAsync();
                        _maintenanceFailureCount = 0;
                        sw.Stop();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning("{Component} maintenance failed: {Error}", Component, ex.Message);
                        _maintenanceFailureCount++;
                    }

                    await Task.Delay(TimeSpan.FromMilliseconds(3600000), cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("{Component} maintenance loop controlled shutdown in {Duration}ms", Component, sw.ElapsedMilliseconds);
            }
        }

        #region diagnostic

        /// Diagnostic

        public long TotalReads => Interlocked.Read(in this._totalReads);
        /// <summary>
        /// Interlocked.Read returns whole 64-bit values even where a plain long read may not be
        /// atomic.
        /// </summary>
        public long TotalWrites => Interlocked.Read(in this._totalWrites);
        public long TotalLateWrites => Interlocked.Read(in this._totalLateWrites);
        public long TotalDroppedClockSkew => Interlocked.Read(in this._droppedClockSkew);
        public long TotalDroppedPastPurgePoint => Interlocked.Read(in this._droppedPastPurgePoint);
        public long TotalDroppedPastLateDataAge => Interlocked.Read(in this._droppedPastLateDataAge);
        /// <summary>
        /// User tags only.
        /// </summary>
        [Display(Name ="Tags")]
        public int Count
        {
            // Counts instance tags with no State, so system and deleted tags are excluded.
            get
            {
                if (_tagInfoList.Count == 0)
                    return 0;

                return _tagInfoList.Where(t => t.Value.Type == TagType.Instance && !t.Value.State.HasValue).Count();
            }
        }

        [Display(Name = "Size (GB)")]
        public double? Size
        {
            // Sums the lengths of files directly in the data folder, in GB (bytes divided by 1024
            // three times); a file that disappears during the scan is skipped. For example,
            // 5,368,709,120 bytes gives 5.0.
            get
            {
                long size = 0;
                DirectoryInfo d = new(_dataPath);
                foreach (var file in d.EnumerateFiles())
                {
                    try
                    { size += file.Length; }
                    catch (FileNotFoundException) { }
                }
                return size / 1024.0 / 1024.0 / 1024.0;
            }
        }

        /// <summary>
        /// Takes one fast sample of memory, CPU, seconds, rates and failure counters, all measured
        /// over the interval since _diagnostic, which it then moves to now. Rates are per second:
        /// 1800 writes over 900 ms gives 2000 points/s. CPU is processor time over wall time, so
        /// 450 ms used in 900 ms gives 50. Processor time sums all threads, so CPU can exceed 100
        /// on several cores.
        /// </summary>
        private async Task DiagnosticFAsync()
        {
            var tvqs = new List<TVQ>();

            var now = DateTime.Now;
            tvqs.Clear();
            tvqs.Add(new(now, Environment.WorkingSet / 1024.0 / 1024.0));
            AddTVQs("Process.Memory", tvqs);

            tvqs.Clear();
            var cpu = _process.TotalProcessorTime;
            double usage = (cpu - _cpuTime).TotalMilliseconds / (now - _diagnostic).TotalMilliseconds * 100;
            _cpuTime = cpu;
            tvqs.Add(new(now, usage));
            AddTVQs("Process.CPU", tvqs);

            tvqs.Clear();
            // Truncated to the whole second, so the Time.Second point lands on the second boundary
            // with the second as its value.
            var ts = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
            tvqs.Add(new(ts, ts.Second));
            AddTVQs("Time.Second", tvqs);

            tvqs.Clear();
            tvqs.Add(new(now, _readCount / (now - _diagnostic).TotalMilliseconds * 1000));
            _totalReads += _readCount;
            _readCount = 0;
            AddTVQs("Dataset.Reads", tvqs);

            tvqs.Clear();
            tvqs.Add(new(now, _writeCount / (now - _diagnostic).TotalMilliseconds * 1000));
            _totalWrites += _writeCount;
            _writeCount = 0;
            AddTVQs("Dataset.Writes", tvqs);

            tvqs.Clear();
            tvqs.Add(new(now, _lateWriteCount / (now - _diagnostic).TotalMilliseconds * 1000));
            _totalLateWrites += _lateWriteCount;
            _lateWriteCount = 0;
            AddTVQs("Dataset.Writes.Late", tvqs);

            tvqs.Clear();
            tvqs.Add(new(now, _datasetDataWriteFailureCount));
            AddTVQs("Dataset.Data.Failure", tvqs);

            tvqs.Clear();
            tvqs.Add(new(now, _tagInfoWriteFailureCount));
            AddTVQs("Tag.Info.Failure", tvqs);

            tvqs.Clear();
            tvqs.Add(new(now, _tagDataWriteFailureCount));
            AddTVQs("Tag.Data.Failure", tvqs);

            tvqs.Clear();
            tvqs.Add(new(now, _maintenanceFailureCount));
            AddTVQs("Maintenance.Failure", tvqs);

            tvqs.Clear();
            tvqs.Add(new(now, _diagnosticFFailureCount));
            AddTVQs("Diagnostic.Fast.Failure", tvqs);

            tvqs.Clear();
            tvqs.Add(new(now, _diagnosticMFailureCount));
            AddTVQs("Diagnostic.Medium.Failure", tvqs);

            _diagnostic = now;
            await Task.CompletedTask;
        }

        /// <summary>
        /// Samples about every 900 ms, plus the time each sample takes.
        /// </summary>
        private async Task DiagnosticFLoop(CancellationToken cancellationToken)
        {
            //~ Start diagnostic task
            var sw = Stopwatch.StartNew();
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        sw.Restart();
                        await DiagnosticFAsync();
                        _diagnosticFFailureCount = 0;
                        sw.Stop();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning("{Component} fast diagnostic failed: {Error}", Component, ex.Message);
                        _diagnosticFFailureCount++;
                    }

                    await Task.Delay(TimeSpan.FromMilliseconds(900), cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("{Component} fast diagnostic loop controlled shutdown in {Duration}ms", Component, sw.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Days since the start of the oldest loaded data block, or 0 when there is none.
        /// </summary>
        [Display(Name = "Age (days)")]
        public double Age
        {
            get
            {
                if (_blockList.Count == 0)
                    return 0;

                var t = _blockList.Values.Min(b => b.Start);
                return (DateTime.UtcNow - t).TotalDays;
            }
        }

        /// <summary>
        /// Free space in GB on the drive holding the dataset's parent folder, falling back to the
        /// path's root. It is null when neither exists, the drive isn't ready or the lookup throws.
        /// </summary>
        private double? Space
        {
            get
            {
                try
                {
                    // Get the directory information of the parent directory
                    // First try the parent directory, and if that doesn't exist, use the dataset path itself
                    string targetPath = System.IO.Path.GetDirectoryName(Path) ?? Path;

                    // Verify the directory exists, and if not, try the Path's root
                    if (!Directory.Exists(targetPath))
                    {
                        targetPath = System.IO.Path.GetPathRoot(Path);
                        if (targetPath == null || !Directory.Exists(targetPath))
                            return null;
                    }

                    var drive = new DriveInfo(targetPath);
                    if (drive.IsReady)
                    {
                        return drive.AvailableFreeSpace / 1024.0 / 1024.0 / 1024.0; // Convert to GB
                    }

                    // Drive is not ready
                    _logger.LogWarning("{Component} drive {Drive} is not ready", Component, drive.Name);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "{Component} failed to determine available space for dataset path {Path}", Component, Path);
                }

                return null;
            }
        }

        /// <summary>
        /// Medium diagnostic always runs.
        /// </summary>
        private async Task DiagnosticMAsync()
        {
            // Size, tag count and free space are read before the samples are built; Size and Space
            // query the file system.
            var size = Size;
            var count = Count;
            var space = Space;

            var tvqs = new List<TVQ>();

            var now = DateTime.Now;
            tvqs.Clear();
            var tsmin = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
            tvqs.Add(new(tsmin, tsmin.Minute));
            AddTVQs("Time.Minute", tvqs);

            tvqs.Clear();
            var tshour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
            // The value is the UTC hour while the timestamp is the local start of the hour, so the
            // two differ wherever the local zone has an offset.
            tvqs.Add(new(tshour, tshour.ToUniversalTime().Hour));
            AddTVQs("Time.Hour", tvqs);

            tvqs.Clear();
            tvqs.Add(new(now, size));
            AddTVQs("Dataset.Size", tvqs);

            tvqs.Clear();
            tvqs.Add(new(now, space));
            AddTVQs("System.Space.Available", tvqs);

            tvqs.Clear();
            tvqs.Add(new(now, count));
            AddTVQs("Dataset.Tags", tvqs);

            var blocks = _blockList.Values.ToArray();
            long blockCount = blocks.Length;
            long activeBlocks = 0;
            // Active counts come from snapshots of the block lists taken just above.
            foreach (var b in blocks)
                if (b.IsActive) activeBlocks++;

            var objectBlocks = _objectBlockList.Values.ToArray();
            long objBlockCount = objectBlocks.Length;
            long objActiveBlocks = 0;
            foreach (var b in objectBlocks)
                if (b.IsActive) objActiveBlocks++;

            tvqs.Clear();
            tvqs.Add(new(now, blockCount));
            AddTVQs("Dataset.Blocks", tvqs);

            tvqs.Clear();
            tvqs.Add(new(now, activeBlocks));
            AddTVQs("Dataset.Blocks.Active", tvqs);

            tvqs.Clear();
            tvqs.Add(new(now, objBlockCount));
            AddTVQs("Dataset.ObjectBlocks", tvqs);

            tvqs.Clear();
            tvqs.Add(new(now, objActiveBlocks));
            AddTVQs("Dataset.ObjectBlocks.Active", tvqs);

            await Task.CompletedTask;
        }

        /// <summary>
        /// Samples every 60 seconds, plus the time each sample takes.
        /// </summary>
        private async Task DiagnosticMLoop(CancellationToken cancellationToken)
        {
            //~ Start diagnostic task
            var sw = Stopwatch.StartNew();
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        sw.Restart();
                        await DiagnosticMAsync();
                        _diagnosticMFailureCount = 0;
                        sw.Stop();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning("{Component} medium diagnostic failed: {Error}", Component, ex.Message);
                        _diagnosticMFailureCount++;
                    }

                    await Task.Delay(TimeSpan.FromMilliseconds(60000), cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("{Component} medium diagnostic loop controlled shutdown in {Duration}ms", Component, sw.ElapsedMilliseconds);
            }
        }

        #endregion

        /// <summary>
        /// Persisted as dataset.state. The Key numbers define the file layout, so renumbering them
        /// breaks reading existing files.
        /// </summary>
        [MessagePackObject]
        public struct DatasetData
        {
            [Key(0)]
            public DateTime Timestamp { get; set; }

            [Key(1)]
            public DatasetState State { get; set; }
        }

        /// <summary>
        /// Persisted as dataset.config, with the same Key-based layout rule.
        /// </summary>
        [MessagePackObject]
        public struct DatasetConfig
        {
            /// <summary>
            /// The property initializers run when the value is created with new DatasetConfig();
            /// default(DatasetConfig) skips them and leaves all four values at 0.
            /// </summary>
            public DatasetConfig()
            {
            }

            [Key(0)]
            public ushort PurgeAge { get; set; } = 0;

            [Key(1)]
            public ushort PurgeSize { get; set; } = 0;

            [Key(2)]
            public uint LateDataTolerance { get; set; } = 100;

            [Key(3)]
            public ushort LateDataAge { get; set; } = 30;
        }

        /// <summary>
        /// These numeric values are what the Dataset.State tag stores, and they match the labels
        /// registered in CreateAsync; changing them would misread stored history.
        /// </summary>
        public enum DatasetState
        {
            Recovering = 0,
            Starting = 1,
            Running = 2,
            Stopping = 3,
            Stopped = 4,
        }
    }
}
