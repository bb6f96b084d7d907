/*
 * Simulates historian tag data. The configured sequence is expanded into numbered instances from
 * its mapping fields, and each instance's tags are announced through TagCreated. A background loop
 * per instance then walks the sequence's steps, generating constant, flat, ramp, random,
 * integrated and string values. Points whose timestamps have come due are raised through
 * DataBuffered. History from the configured start is back-filled first, slice by slice and in
 * paced chunks, while an optional shared semaphore limits how many instances back-fill at once.
 * Step history and each tag's last value are restored from MessagePack files in ExecuteAsync and
 * written back with the stop time and back-fill window in DisposeAsync, so a restarted engine
 * resumes instead of starting over.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MessagePack;
using Microsoft.Extensions.Logging;
using Selravo.Historian.Shared;

namespace Selravo.Collector.Simulator
{
    /// <summary>
    /// Generates tag data from a simulator sequence.  One sequence can be expanded into many instances
    /// through its mapping fields, each generating its own set of tags and tag data and announcing the
    /// tags it creates through <see cref="TagCreated"/>.  Generated values are handed out through
    /// <see cref="DataBuffered"/>.
    /// </summary>
    public partial class Engine : IAsyncDisposable
    {
        /// <summary>
        /// Passed as the {Component} argument of every log message so entries from this engine can
        /// be told apart.
        /// </summary>
        private const string Component = "Simulator engine";

        private readonly ILogger _logger;
        /// <summary>
        /// Used in log messages and as the prefix of the four state file names, so two engines
        /// sharing a state path need distinct names or they overwrite each other's checkpoints.
        /// </summary>
        private readonly string _name;
        private readonly Sequence _sequence;
        /// <summary>
        /// Time the first step of an instance begins at when that instance has no restored step
        /// history, which makes it the origin of the back-fill.
        /// </summary>
        private readonly DateTime _start;

        /// <summary>
        /// Shared across every sequence and instance in the process - caps how many instances run a
        /// back-fill at the same time.  <c>null</c> leaves them unthrottled.
        /// </summary>
        private readonly SemaphoreSlim? _backfillGate;

        /// <summary>Upper bound on points one instance buffers per <c>DataBuffered</c> event.</summary>
        private const int EmitChunk = 5000;

        /// <summary>Fraction of memory the back-fill may use.</summary>
        private const double MemoryHighWaterFraction = 0.6;

        /// <summary>Fallback when the runtime reports no memory limit.</summary>
        private const long MemoryBudgetFallbackBytes = 2L << 30;

        /// <summary>Pause after each buffered chunk.</summary>
        private const int PaceDelayMs = 100;

        /// <summary>Back-off after a failed cycle before resuming.</summary>
        private const int RetryBackoffMs = 5000;

        /// <summary>Maximum wall time an instance holds its gate slot before yielding to the queue.</summary>
        private const int SlotTenureMs = 5000;

        /// <summary>Points per back-fill slice, shared across the tags of a sequence (see <see cref="SliceSpanFor"/>).</summary>
        private const int MaxPointsPerSlice = 100_000;

        /// <summary>Freshness window for the memory sample.</summary>
        private const long MemorySampleTtlMs = 100;

        private static long _memoryBudgetBytes;
        private static long _memoryUsedSample;

        /// <summary>
        /// Completed steps kept per instance of the sequence.  A resumed run only continues from the newest
        /// one, so the list is trimmed back to this to keep it, and every checkpoint, from growing without bound.
        /// </summary>
        private const int StepHistoryKept = 4;

        /// <summary>LZ4-compressed MessagePack options for the state files.</summary>
        private readonly MessagePackSerializerOptions _mpacOptions;

        /// <summary>
        /// The step and tag files hold MessagePack checkpoints; the stop and window files hold
        /// plain invariant-culture numbers (UTC ticks and whole days).
        /// </summary>
        private readonly string _stepFile;
        private readonly string _tagFile;
        private readonly string _stopFile;
        private readonly string _windowFile;
        /// <summary>
        /// Only compared with the value persisted at the last disposal, to detect that the
        /// back-fill window has been widened since then.
        /// </summary>
        private readonly int _backfillDays;

        /// <summary>
        /// instance number -> the most recent steps generated for the instance, used to resume the sequence
        /// across restarts.
        /// </summary>
        private ConcurrentDictionary<int, List<TVQ>> _sequenceInstanceSteps;

        /// <summary>tag name -> most recent value, used for the "previous", ramp and integrate look-ups.</summary>
        private ConcurrentDictionary<string, TVQ> _sequenceTagData;

        /// <summary>UTC timestamp the engine was stopped at, persisted so a resuming run does not re-emit what it already emitted.</summary>
        private DateTime _stoppedTimestamp;

        /// <summary>
        /// Only sets up paths and empty state; nothing is read from disk until ExecuteAsync runs.
        /// </summary>
        public Engine(ILogger logger, string name, Sequence sequence, DateTime start, string statePath,
            SemaphoreSlim? backfillGate = null, int backfillDays = 0)
        {
            _logger = logger;
            _name = name;
            _sequence = sequence;
            _start = start;
            _backfillGate = backfillGate;

            // The same options must be used for reading and writing, because RestoreAsync and
            // PersistAsync both go through this field.
            _mpacOptions = MessagePackSerializerOptions.Standard.WithCompression(MessagePackCompression.Lz4BlockArray);

            // Each engine name keys its own files under statePath, e.g. name "Line1" gives
            // "Line1.step.state", "Line1.tag.state", "Line1.stop.state" and "Line1.window.state".
            _stepFile = Path.Combine(statePath, name + ".step.state");
            _tagFile = Path.Combine(statePath, name + ".tag.state");
            _stopFile = Path.Combine(statePath, name + ".stop.state");
            _windowFile = Path.Combine(statePath, name + ".window.state");
            _backfillDays = backfillDays;

            // Replaced by the dictionaries restored from disk at the start of ExecuteAsync.
            _sequenceInstanceSteps = new ConcurrentDictionary<int, List<TVQ>>();
            _sequenceTagData = new ConcurrentDictionary<string, TVQ>();
            // MinValue means no stop time is known, so no generated point is skipped as already
            // emitted.
            _stoppedTimestamp = DateTime.MinValue;
        }

        /// <summary>Raised for each instance of the sequence, carrying the tags it creates.</summary>
        public event EventHandler<TagsCreatedEventArgs>? TagCreated;

        /// <summary>Raised with each chunk of generated values for a tag.</summary>
        public event EventHandler<DataBufferedEventArgs>? DataBuffered;

        /// <summary>
        /// Restores the persisted step/tag/stop state, expands the sequence into its instances, announces
        /// their tags through <see cref="TagCreated"/> and starts generating data for each instance.
        /// </summary>
        public async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // Let anything waiting to subscribe to the engine (tags created, buffered data) get connected.
            await Task.Delay(1000, cancellationToken);

            // Restore emitted values from disk.
            _sequenceInstanceSteps = await RestoreAsync<ConcurrentDictionary<int, List<TVQ>>>(_stepFile, cancellationToken) ?? new();
            // A missing or unreadable step file yields null from RestoreAsync, which falls back to
            // an empty dictionary so generation starts fresh.
            _logger.LogDebug("{Component} restored {Count} step instance(s) for '{Sequence}' from persisted state",
                Component, _sequenceInstanceSteps.Count, _name);

            // Same fallback for the last-known tag values; without them "previous", ramp and
            // integrate start from null or zero.
            _sequenceTagData = await RestoreAsync<ConcurrentDictionary<string, TVQ>>(_tagFile, cancellationToken) ?? new();
            _logger.LogDebug("{Component} restored {Count} tag value(s) for '{Sequence}' from persisted state",
                Component, _sequenceTagData.Count, _name);

            // The window file holds the back-fill days of the previous run. Comparing them decides
            // whether the stored resume position still covers the requested history.
            if (File.Exists(_windowFile))
            {
                // Only a strictly wider window resets state, e.g. 7 days before and 30 now. An
                // equal or narrower window, or an unparseable file, keeps the resume position.
                if (int.TryParse((await File.ReadAllTextAsync(_windowFile, cancellationToken)).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var previousWindow)
                    && _backfillDays > previousWindow)
                {
                    // A wider back-fill window: drop the resume position so the extra days are generated.
                    _logger.LogInformation("{Component} '{Sequence}' backfill widened {Previous} -> {Current} days; discarding the resume position so the extra history is generated",
                        Component, _name, previousWindow, _backfillDays);
                    // With the step lists cleared every instance restarts at the configured start.
                    // The stop time read next is then not applied, because GenerateCoreAsync only
                    // takes it up for an instance that has restored steps.
                    _sequenceInstanceSteps.Clear();
                    _stoppedTimestamp = DateTime.MinValue;
                }
            }

            if (File.Exists(_stopFile))
            {
                // The tick count is range-checked because the DateTime constructor throws for
                // ticks outside 0 to DateTime.MaxValue.Ticks.
                if (long.TryParse(await File.ReadAllTextAsync(_stopFile, cancellationToken), out var ticks) && ticks >= 0 && ticks <= DateTime.MaxValue.Ticks)
                {
                    _stoppedTimestamp = new DateTime(ticks, DateTimeKind.Utc);
                    _logger.LogDebug("{Component} '{Sequence}' resuming from stopped timestamp {Stopped:u}",
                        Component, _name, _stoppedTimestamp);
                }
                else
                {
                    _logger.LogWarning("{Component} discarding unreadable stop state for '{Sequence}' - generating from the configured start instead", Component, _name);
                }
            }

            // Expand each mapping field into its list of values: the instance count is the longest list,
            // and a shorter list repeats its last value for the remaining instances.
            var instanceCount = 0;
            // Mapping field name -> expanded values, where index i is the value for instance i.
            var fieldSequences = new Dictionary<string, List<string>>();
            // Patterns are tried from most to least specific, so a range or pair list is never
            // taken as a plain list of numbers or strings.
            foreach (var mapping in _sequence.Map)
            {
                List<string> sequence = new();
                // The whole field is matched first; each comma-separated element is then matched
                // again to read its own bounds.
                if (RangeWithOptionalStep().IsMatch(mapping.Data))
                {
                    // "5-10" / "5-10/2" - an inclusive range with an optional step (default step 1).
                    foreach (var element in mapping.Data.Split(',').Select(e => e.Trim()))
                    {
                        Match match = RangeWithOptionalStep().Match(element);
                        var minimum = decimal.Parse(match.Groups[2].Value);
                        var maximum = decimal.Parse(match.Groups[4].Value);
                        // Groups 2, 4 and 7 are the minimum, maximum and step of one element, e.g.
                        // "10-12/2" gives 10, 12 and 2.
                        var step = match.Groups[7].Success ? decimal.Parse(match.Groups[7].Value) : decimal.One;

                        // Both ends are inclusive: "1-3, 10-12/2" expands to 1, 2, 3, 10, 12. A
                        // zero or negative step, or a minimum above the maximum, adds nothing.
                        for (var n = minimum; step > 0 && n <= maximum; n += step)
                        {
                            sequence.Add(n.ToString());
                        }
                    }
                }
                else if (NumberMultiplierPairs().IsMatch(mapping.Data))
                {
                    // Number*8 pairs - the number repeated (8) times.
                    foreach (var element in mapping.Data.Split(',').Select(e => e.Trim()))
                    {
                        // "5*3" splits into the number 5 and the count 3, so "0*2, 5*3" expands to
                        // 0, 0, 5, 5, 5.
                        var pair = element.Split('*').Select(p => p.Trim()).ToList();
                        var member = decimal.Parse(pair[0]);
                        var repetitions = int.Parse(pair[1]);

                        for (var n = 0; n < repetitions; n++)
                        {
                            sequence.Add(member.ToString());
                        }
                    }
                }
                else if (StringMultiplierPairs().IsMatch(mapping.Data))
                {
                    // name*8 - the same string repeated (8) times.
                    foreach (var element in mapping.Data.Split(',').Select(e => e.Trim()))
                    {
                        // Same expansion for names: "pump*2, fan*1" expands to pump, pump, fan.
                        var pair = element.Split('*').Select(p => p.Trim()).ToList();
                        var member = pair[0];
                        var repetitions = int.Parse(pair[1]);

                        for (var n = 0; n < repetitions; n++)
                        {
                            sequence.Add(member);
                        }
                    }
                }
                else if (Numbers().IsMatch(mapping.Data))
                {
                    // A plain list is taken as written, one value per instance, e.g. "1, 4, 9"
                    // gives three instances.
                    sequence = mapping.Data.Split(',').Select(e => e.Trim()).ToList();
                }
                else if (Strings().IsMatch(mapping.Data))
                {
                    // Strings is the catch-all for any non-empty comma-separated text, so only an
                    // empty field or one with empty items reaches the warning below.
                    sequence = mapping.Data.Split(',').Select(e => e.Trim()).ToList();
                }
                else
                {
                    _logger.LogWarning("{Component} mapping field '{Field}' for '{Sequence}' has an invalid data pattern",
                        Component, mapping.Name, _name);
                    // The field is left out entirely, so its placeholders in tag names stay
                    // unreplaced.
                    continue;
                }

                // The longest field sets the instance count, e.g. fields of 3 and 5 values give 5
                // instances. A field that expanded to no values does not raise the count.
                instanceCount = int.Max(instanceCount, sequence.Count);
                // Add throws on a second mapping with the same name, which ends ExecuteAsync.
                fieldSequences.Add(mapping.Name, sequence);
            }

            _logger.LogDebug("{Component} '{Sequence}' expanded to {Count} instance(s)", Component, _name, instanceCount);

            // Generate data for each instance of the sequence.
            for (var i = 0; i < instanceCount; i++)
            {
                // Each instance shares the configured steps but gets its own list of expanded
                // tags.
                var instance = new Sequence { Steps = _sequence.Steps };

                foreach (var tag in _sequence.Tags)
                {
                    // The field dictionary is rebuilt per instance so the mapping values added
                    // below never leak into the configured tag or into another instance.
                    var instanceTag = new Tag
                    {
                        UOM = tag.UOM,
                        Format = tag.Format,
                        Fields = new Dictionary<string, string>(tag.Fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value))),
                        Type = tag.Type,
                        Values = tag.Values
                    };

                    foreach (var mapping in fieldSequences)
                    {
                        // An empty expansion gives this instance no value for the field.
                        if (mapping.Value.Count == 0)
                        {
                            continue;
                        }

                        // A field shorter than the instance count repeats its last value: with
                        // values 1, 2, 3 and five instances, instances 3 and 4 both get 3.
                        Sequence.Field mappingField = new()
                        {
                            Name = mapping.Key,
                            Data = mapping.Value.Count > i ? mapping.Value[i] : mapping.Value[mapping.Value.Count - 1]
                        };

                        // A field the tag already defines keeps the tag's own value; mapping
                        // values only fill in the names it lacks.
                        if (!instanceTag.Fields.ContainsKey(mappingField.Name))
                        {
                            instanceTag.Fields.Add(mappingField.Name, mappingField.Data);
                        }
                    }

                    // Placeholders are resolved against the instance's fields, e.g. "Unit[Unit,
                    // 00] Temp" with Unit = 3 becomes "Unit03 Temp". This makes tag names unique
                    // per instance.
                    instanceTag.Name = Replace(tag.Name, instanceTag.Fields);
                    instanceTag.Description = Replace(tag.Description ?? "", instanceTag.Fields);
                    instance.Tags.Add(instanceTag);
                }

                // Announce the tags this instance creates.
                var tagsCreatedArgs = new TagsCreatedEventArgs(instance.Tags.Select(t => new Selravo.Historian.Shared.Tag
                {
                    Name = t.Name,
                    Description = t.Description,
                    UOM = t.UOM,
                    Format = t.Format,
                    Fields = t.Fields,
                    DataType = t.Type
                }).ToList());
                // Raised before generation starts so subscribers know each tag before any of its
                // data is buffered.
                TagCreated?.Invoke(this, tagsCreatedArgs);

                // The task is not awaited, so ExecuteAsync returns once every instance has been
                // started. Each instance then runs on its own until the token is cancelled.
                GenerateAsync(instance, i, cancellationToken);
            }
        }

        /// <summary>Persists the step, tag, stop and window state so a resumed run continues where this one left off.</summary>
        public async ValueTask DisposeAsync()
        {
            _logger.LogDebug("{Component} saving step state for {Sequence}", Component, _name);
            // Step history and tag values are written through the temporary-file path, so a
            // failure here leaves the previous checkpoint in place and propagates before the later
            // files are written.
            await PersistAsync(_stepFile, _sequenceInstanceSteps);

            _logger.LogDebug("{Component} saving tag state for {Sequence}", Component, _name);
            await PersistAsync(_tagFile, _sequenceTagData);

            // The wall-clock time of disposal becomes the stop time; a resumed run skips any
            // regenerated point at or before it.
            await File.WriteAllTextAsync(_stopFile, DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
            // Records the window this state was generated for, so the next ExecuteAsync can detect
            // a widened back-fill.
            await File.WriteAllTextAsync(_windowFile, _backfillDays.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Reads one checkpoint, or <c>default</c> when there is none or it is unreadable.</summary>
        private async Task<T?> RestoreAsync<T>(string file, CancellationToken cancellationToken)
        {
            // No file means no state, which callers replace with an empty dictionary.
            if (!File.Exists(file))
            {
                return default;
            }

            try
            {
                await using FileStream filestream = new(file, FileMode.Open, FileAccess.Read);
                // Must use the same LZ4 options the file was written with in PersistAsync.
                return await MessagePackSerializer.DeserializeAsync<T>(filestream, _mpacOptions, cancellationToken);
            }
            catch (MessagePackSerializationException exception)
            {
                // Starting that state empty costs only the continuity it carried.
                _logger.LogWarning(exception, "{Component} discarding unreadable state file '{File}' for '{Sequence}' - starting that state empty",
                    Component, file, _name);
                // Only serialization errors are absorbed; I/O errors such as a locked file still
                // propagate to ExecuteAsync.
                return default;
            }
        }

        /// <summary>
        /// Writes a checkpoint atomically - to a temporary file first and then moved into place - so a crash
        /// while persisting leaves the previous checkpoint intact rather than a truncated one.
        /// </summary>
        private async Task PersistAsync<T>(string file, T value)
        {
            // The temporary file sits next to the target so the final move stays within one
            // directory.
            var temporary = file + ".tmp";
            try
            {
                await using (FileStream filestream = new(temporary, FileMode.Create, FileAccess.Write))
                {
                    await MessagePackSerializer.SerializeAsync(filestream, value, _mpacOptions);
                }

                // The move with overwrite replaces the previous checkpoint in one step, only after
                // the new content is fully written and the stream closed.
                File.Move(temporary, file, overwrite: true);
            }
            catch
            {
                // The temporary file is removed so a failed write leaves no partial ".tmp" behind;
                // a failure to delete it is ignored so the original error is what surfaces.
                try { File.Delete(temporary); } catch { /* best effort */ }
                // Rethrows so DisposeAsync stops rather than writing the stop and window files for
                // state that was not saved.
                throw;
            }
        }

        /// <summary>
        /// Runs one instance's generation holding a back-fill gate slot.  The slot is released once the
        /// instance has caught up with real time and handed back periodically during the back-fill.
        /// </summary>
        private async Task GenerateAsync(Sequence sequence, int instance, CancellationToken cancellationToken)
        {
            // Tracks whether this instance currently holds a gate slot; the local functions below
            // share it, so release and acquire stay balanced.
            var holdsSlot = false;

            async Task AcquireSlotAsync()
            {
                // Acquiring is a no-op without a gate or when a slot is already held, so a double
                // call never takes two slots.
                if (_backfillGate == null || holdsSlot)
                {
                    return;
                }

                // Blocks while the shared gate has no free slot; cancellation throws here before
                // holdsSlot is set, so the finally block releases nothing.
                await _backfillGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                holdsSlot = true;
            }

            // Idempotent: it releases only when a slot is held, because it is called both on
            // catching up and again in the finally block.
            void ReleaseSlot()
            {
                if (!holdsSlot)
                {
                    return;
                }

                holdsSlot = false;
                _backfillGate!.Release();
            }

            // An instance that has already released its slot on catching up does not reacquire it
            // here, so only back-filling instances rotate through the gate.
            async Task YieldSlotAsync()
            {
                if (!holdsSlot)
                {
                    return;
                }

                // Clears holdsSlot before Release so the reacquire that follows is not skipped as
                // already held.
                ReleaseSlot();
                // Yield once before reacquiring so a waiting instance gets the slot first.
                await Task.Yield();
                await AcquireSlotAsync();
            }

            try
            {
                // The first slot is taken before any generation, so the back-fill from the start
                // time is throttled from its first point.
                await AcquireSlotAsync();
                // ReleaseSlot is passed as the caught-up callback and YieldSlotAsync as the
                // periodic hand-back, so GenerateCoreAsync controls the slot without seeing the
                // gate.
                await GenerateCoreAsync(sequence, instance, ReleaseSlot, YieldSlotAsync, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Shutdown - nothing to clean up beyond the slot.
            }
            finally
            {
                // Runs on normal exit, cancellation and any other exception, so a slot is never
                // held by an instance that has stopped.
                ReleaseSlot();
            }
        }

        /// <summary>
        /// Cycles through the sequence's steps, generating each tag's values slice by slice and buffering
        /// those that are due in <see cref="EmitChunk"/> chunks.  Once a step lies in the future the instance
        /// waits for real time to reach it.
        /// </summary>
        private async Task GenerateCoreAsync(Sequence sequence, int instance, Action onCaughtUp,
            Func<Task> yieldSlotAsync, CancellationToken cancellationToken)
        {
            Random random = new();

            DateTime timestamp = _start.AddDays(-random.Next(0, 1));

            // Expand each tag's value sequence to the steps - padding with the last value for a tag that
            // registered fewer.
            Dictionary<string, List<string>> tagValueSequences = new();
            // Each tag needs exactly one value per step. Extra values beyond the step count are
            // ignored, and a short list is padded, e.g. four steps and values [a, b] give a, b, b,
            // b.
            foreach (var tag in sequence.Tags)
            {
                var values = new List<string>();
                while (values.Count < sequence.Steps.Count)
                {
                    values.Add(values.Count < tag.Values.Count ? tag.Values[values.Count] : tag.Values[tag.Values.Count - 1]);
                }
                // Keyed by the expanded tag name, which later lookups in the slice and buffer
                // loops use.
                tagValueSequences[tag.Name] = values;
            }

            // Start of the current slot tenure, checked after each step against SlotTenureMs.
            DateTime slotAcquired = DateTime.UtcNow;
            // Local copy of the stop time; it stays MinValue, so nothing is skipped, unless the
            // instance resumes from restored steps.
            DateTime stoppedTimestamp = DateTime.MinValue;

            // Outer loop: restarts generation after a failed cycle, re-reading the step history
            // each time.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // The newest step restores where the sequence stopped last time.
                    if (!_sequenceInstanceSteps.TryGetValue(instance, out var steps))
                    {
                        // A new instance stores its list immediately so DisposeAsync persists it
                        // even before the first step completes.
                        steps = new List<TVQ>();
                        _sequenceInstanceSteps[instance] = steps;
                    }

                    if (steps.Count > 0)
                    {
                        // Resumes at the newest recorded step time. That is either a marker left
                        // where real time was reached, or the start of the step that was running,
                        // and the steps are walked again from the first one.
                        timestamp = steps.Last().Timestamp;
                        // Only an instance that resumes takes the stop time, so a fresh instance
                        // or one after a widened window emits everything it generates.
                        stoppedTimestamp = _stoppedTimestamp;
                    }

                    // Cycles through all steps repeatedly; each pass continues from the timestamp
                    // where the previous step ended.
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        if (steps.Count > 0)
                        {
                            var lastStep = steps.Last();
                            // A null value with quality 255 marks where real time was reached, not
                            // a generated step. It is dropped here because the real step at that
                            // time is added again below.
                            if (lastStep.Value == null && lastStep.Quality == 255)
                            {
                                steps.Remove(lastStep);
                            }
                        }

                        // Step order sets time order: each step starts where the previous one
                        // ended.
                        for (var stepInstance = 0; stepInstance < sequence.Steps.Count; stepInstance++)
                        {
                            var step = sequence.Steps[stepInstance];

                            // A step with an invalid value or duration is skipped without moving
                            // the timestamp, so the next step starts at the same time.
                            if (!StepValue().IsMatch(step.Value))
                            {
                                _logger.LogWarning("{Component} Step[{Step}] for '{Sequence}' has an invalid value pattern", Component, stepInstance, _name);
                                continue;
                            }

                            if (!StepDuration().IsMatch(step.Duration))
                            {
                                _logger.LogWarning("{Component} Step[{Step}] for '{Sequence}' has an invalid duration pattern", Component, stepInstance, _name);
                                continue;
                            }

                            // The step starts where the previous step ended, or at the restored or
                            // configured start for the first step.
                            DateTime stepStart = timestamp;
                            var caughtUpLogged = false;

                            // Wait until real time reaches the step, marking the position reached.
                            while (stepStart > DateTime.UtcNow && !cancellationToken.IsCancellationRequested)
                            {
                                // Logged once per step that has to wait, on the first pass through
                                // the wait loop.
                                if (!caughtUpLogged)
                                {
                                    _logger.LogInformation("{Component} '{Sequence}[{Instance}]' backfill complete, now generating real-time data", Component, _name, instance);
                                    caughtUpLogged = true;
                                }

                                // Hands the gate slot back because this instance has no more
                                // history to back-fill; another instance waiting on the gate can
                                // start.
                                onCaughtUp();

                                // One marker per wait: the check on the last entry stops a new
                                // marker being appended on every pass of the one-second poll.
                                if (steps.Count > 0 && !(steps.Last().Value == null && steps.Last().Quality == 255))
                                {
                                    steps.Add(new TVQ { Timestamp = stepStart, Value = null, Quality = 255 });
                                    _sequenceInstanceSteps[instance] = steps;
                                }

                                // Polls once a second, so a step starts at most about a second
                                // after its time is reached.
                                await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
                            }

                            // Leaves the step loop so the outer checks end generation without
                            // producing a step for a cancelled wait.
                            if (cancellationToken.IsCancellationRequested)
                            {
                                break;
                            }

                            TVQ stepTVQ;

                            // A plain integer step value is used as is; anything else matched
                            // StepValue's random form.
                            if (int.TryParse(step.Value, CultureInfo.CurrentCulture, out int fixedValue))
                            {
                                stepTVQ = new TVQ { Timestamp = stepStart, Value = fixedValue, Quality = 0xc0 };
                            }
                            else
                            {
                                var match = StepValue().Match(step.Value);
                                var minimum = int.Parse(match.Groups[1].Value);
                                var maximum = int.Parse(match.Groups[2].Value);
                                // Random.Next excludes its upper bound, hence the +1: random(3, 1)
                                // yields 1, 2 or 3, with the bounds ordered first.
                                var stepValue = random.Next(int.Min(minimum, maximum), int.Max(minimum, maximum) + 1);
                                stepTVQ = new TVQ { Timestamp = stepStart, Value = stepValue, Quality = 0xc0 };
                            }

                            // A plain number is the step's duration in minutes, e.g. "2.5" ends
                            // the step 150 seconds after it starts.
                            if (double.TryParse(step.Duration, CultureInfo.InvariantCulture, out double durationMinutes))
                            {
                                timestamp = stepStart.AddMinutes(durationMinutes);
                            }
                            else
                            {
                                // Groups 2 and 4 of StepDuration are the two bounds of random(min,
                                // max).
                                var match = StepDuration().Match(step.Duration);
                                var minimumMinutes = double.Abs(double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
                                var maximumMinutes = double.Abs(double.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture));
                                // Uniform between the ordered bounds: random(5, 15) gives 5 + U ×
                                // 10 minutes for U in [0, 1).
                                var stepMinutes = double.Min(minimumMinutes, maximumMinutes) + random.NextDouble() * (double.Max(minimumMinutes, maximumMinutes) - double.Min(minimumMinutes, maximumMinutes));
                                timestamp = stepStart.AddMinutes(stepMinutes);
                            }

                            // The end of this step is also the start of the next, because
                            // timestamp now holds it.
                            DateTime stepEnd = timestamp;

                            // The step is recorded before its data is generated, so a restart
                            // after a failure resumes at this step's start.
                            steps.Add(stepTVQ);
                            // Keeps the step list, and with it every checkpoint, bounded at four
                            // entries.
                            TrimSteps(steps);

                            // Generate the step slice by slice, so a long back-filled step is never held in memory whole.
                            TimeSpan sliceSpan = SliceSpanFor(sequence, tagValueSequences, stepInstance);
                            // Slices run from the step start to its end. Each one is generated,
                            // buffered and awaited before the next, so at most one slice of points
                            // per tag is held in memory.
                            DateTime sliceStart = stepStart;

                            // One pass per slice; it exits on cancellation or once the slice
                            // reaches the step end.
                            while (true)
                            {
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    break;
                                }

                                DateTime sliceEnd = stepEnd;
                                // The final slice is cut short at the step end; e.g. a 50,000 s
                                // step with a 20,000 s span gives slices of 20,000, 20,000 and
                                // 10,000 s.
                                if (sliceSpan > TimeSpan.Zero && sliceStart + sliceSpan < stepEnd)
                                {
                                    sliceEnd = sliceStart + sliceSpan;
                                }

                                // Single-point value kinds are emitted only in the first slice, so
                                // they appear once per step however many slices it has.
                                bool firstSlice = sliceStart == stepStart;
                                // Rebuilt per slice; it holds only tags already processed in this
                                // slice, which is what integrate looks up.
                                var stepTagData = new Dictionary<string, List<TVQ>>();

                                foreach (var tag in sequence.Tags)
                                {
                                    // Each tag's value for this step comes from the padded
                                    // per-step list built above.
                                    var value = tagValueSequences[tag.Name][stepInstance];
                                    List<TVQ> tagData = new();

                                    // Value kinds are checked in this order, so for example "5" is
                                    // a constant and never reaches the flat or ramp patterns.
                                    if (value.ToLower() == "step")
                                    {
                                        if (firstSlice) { tagData.Add(stepTVQ); }
                                    }
                                    else if (value.ToLower() == "null")
                                    {
                                        if (firstSlice) { tagData.Add(new TVQ { Timestamp = stepTVQ.Timestamp, Value = null, Quality = 0xc0 }); }
                                    }
                                    else if (value.ToLower() == "previous")
                                    {
                                        // The tag's last-known value, emitted once at the start of the step.
                                        object? previousValue = _sequenceTagData.TryGetValue(tag.Name, out var existing) ? existing.Value : null;
                                        // Reads the value stored before this tag is updated below,
                                        // so it repeats the tag's value as the step begins, or
                                        // null if it has none yet.
                                        if (firstSlice) { tagData.Add(new TVQ { Timestamp = stepTVQ.Timestamp, Value = previousValue, Quality = 0xc0 }); }
                                    }
                                    else if (double.TryParse(value, CultureInfo.InvariantCulture, out double constant))
                                    {
                                        // A numeric constant is a single point at the step start,
                                        // holding until the tag's next point.
                                        if (firstSlice) { tagData.Add(new TVQ { Timestamp = stepTVQ.Timestamp, Value = constant, Quality = 0xc0 }); }
                                    }
                                    else if (ValueFlat().IsMatch(value))
                                    {
                                        // Flat noisy baseline: value(±noise) sampled every fastest_scan_rate seconds over the slice.
                                        Match match = ValueFlat().Match(value);
                                        var fastestScanRate = double.Max(1, double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture));
                                        var flatValue = double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
                                        // Group 1 is the scan rate, floored at 1 second, group 3
                                        // the value and group 5 the optional noise, which defaults
                                        // to 0.
                                        var flatNoise = match.Groups[5].Success ? double.Parse(match.Groups[5].Value, CultureInfo.InvariantCulture) : 0;

                                        // Points cover this slice only; the next slice continues
                                        // sampling from where this one ended.
                                        tagData.AddRange(GenerateFlat(sliceStart, sliceEnd, fastestScanRate, flatValue, flatNoise));
                                    }
                                    else if (ValueRamp().IsMatch(value))
                                    {
                                        // Linear ramp from the tag's last value to the destination, with optional noise, over the slice.
                                        Match match = ValueRamp().Match(value);
                                        var fastestScanRate = double.Max(1, double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture));
                                        var rampTo = double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
                                        var rampNoise = match.Groups[5].Success ? double.Parse(match.Groups[5].Value, CultureInfo.InvariantCulture) : 0;
                                        // Starts from the tag's last stored non-null value,
                                        // including any noise, or 0 if it has none, so consecutive
                                        // slices and steps join up.
                                        var rampFrom = _sequenceTagData.TryGetValue(tag.Name, out var previousTag) && previousTag.Value != null ? Convert.ToDouble(previousTag.Value, CultureInfo.InvariantCulture) : 0;

                                        // The destination is reached at the end of the step, so a slice that ends
                                        // earlier ramps only to its share of the way there.
                                        var windowDuration = (stepEnd - stepStart).TotalSeconds;
                                        // Only the final slice, or a step that fits in a single
                                        // slice, ramps all the way to the target.
                                        var rampDestination = rampTo;
                                        if (windowDuration > 0 && sliceEnd < stepEnd)
                                        {
                                            // The slice gets its share of the remaining distance:
                                            // for a 1,000 s step with 100 s slices ramping 0 to
                                            // 10, the first slice aims at 10 × 100/1000 = 1, the
                                            // second at 1 + 9 × 100/900 = 2.
                                            var elapsedFraction = (sliceEnd - sliceStart).TotalSeconds / (stepEnd - sliceStart).TotalSeconds;
                                            rampDestination = rampFrom + (rampTo - rampFrom) * elapsedFraction;
                                        }
                                        // Within the slice the ramp rises from rampFrom towards
                                        // rampDestination in steps of about one scan interval.
                                        tagData.AddRange(GenerateRamp(sliceStart, sliceEnd, fastestScanRate, rampFrom, rampDestination, rampNoise));
                                    }
                                    else if (ValueRandom().IsMatch(value))
                                    {
                                        // A single random value at the start of the step.
                                        Match match = ValueRandom().Match(value);
                                        var minimum = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                                        var maximum = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);

                                        // A single point with the step's start timestamp, drawn
                                        // between the ordered bounds.
                                        if (firstSlice) { tagData.AddRange(GenerateRandom(stepStart, minimum, maximum)); }
                                    }
                                    else if (ValueIntegrate().IsMatch(value))
                                    {
                                        // Integration of another tag's values over the slice, continuing from this
                                        // tag's current value unless the integral restarts with the step.
                                        Match match = ValueIntegrate().Match(value);
                                        // The source tag name may contain placeholders, resolved
                                        // against this tag's fields, so "integrate([Unit] Flow,
                                        // minute)" with Unit = 3 looks for "3 Flow".
                                        string integrateFrom = Replace(match.Groups[1].Value, tag.Fields);

                                        // The source must be listed before this tag in the
                                        // sequence's tags, since only tags already processed in
                                        // this slice are in stepTagData.
                                        if (!stepTagData.ContainsKey(integrateFrom))
                                        {
                                            _logger.LogWarning("{Component} could not find a {Sequence}[{Instance}] tag named {tagname} to integrate for the generation of data for {Tag}. Skipping data generation for this tag.", Component, _name, instance, integrateFrom, tag.Name);

                                            // A failed lookup still yields one null point with
                                            // quality 0 per step.
                                            if (firstSlice) { tagData.Add(new TVQ { Timestamp = stepTVQ.Timestamp, Value = null, Quality = 0x00 }); }
                                        }
                                        else
                                        {
                                            // Divides elapsed seconds in GenerateIntegral, e.g.
                                            // "minute" turns a rate per minute held for 30 s into
                                            // half that rate.
                                            TimeSpan timebase = match.Groups[2].Value.ToLower() switch
                                            {
                                                "second" => TimeSpan.FromSeconds(1),
                                                "minute" => TimeSpan.FromMinutes(1),
                                                "hour" => TimeSpan.FromHours(1),
                                                _ => TimeSpan.FromSeconds(1)
                                            };

                                            // The optional third argument accepts "true" or "1";
                                            // anything else, or omitting it, keeps a running total
                                            // across steps.
                                            var integrateInterval = match.Groups[3].Success && (match.Groups[3].Value == "true" || match.Groups[3].Value == "1");
                                            // Only the source's points inside this slice are
                                            // integrated, with the end excluded, so each source
                                            // point is taken by exactly one slice.
                                            List<TVQ> sourceTag = stepTagData[integrateFrom].Where(tvq => tvq.Timestamp >= sliceStart && tvq.Timestamp < sliceEnd).ToList();
                                            var integrateStart = 0.0;

                                            // The total restarts at zero only in the first slice
                                            // of a restarting step; later slices and
                                            // non-restarting integrals continue from the tag's
                                            // stored value.
                                            if (!integrateInterval || !firstSlice)
                                            {
                                                integrateStart = _sequenceTagData.TryGetValue(tag.Name, out var lastTag) && lastTag.Value != null ? Convert.ToDouble(lastTag.Value, CultureInfo.InvariantCulture) : 0;
                                            }

                                            // The output has one point fewer than the source
                                            // slice, and an empty result when the source has fewer
                                            // than two points.
                                            tagData.AddRange(GenerateIntegral(timebase, sourceTag, integrateStart));
                                        }
                                    }
                                    else if (tag.Type == "System.String")
                                    {
                                        // String values are expanded against the step's own timestamp.
                                        Dictionary<string, string> fields = tag.Fields;
                                        // The field dictionary is the tag's own, so "Step Date"
                                        // stays set on it. Its round-trip "O" text parses back in
                                        // Replace, so a template like "[Step Date, yyyyMMdd]"
                                        // renders the step's date.
                                        fields["Step Date"] = stepTVQ.Timestamp.ToString("O", CultureInfo.InvariantCulture);
                                        // Fields the template does not name are left as they are,
                                        // and unknown placeholders stay in the text.
                                        var stringValue = Replace(value, fields);

                                        if (firstSlice) { tagData.Add(new TVQ { Timestamp = stepTVQ.Timestamp, Value = stringValue, Quality = 0xc0 }); }
                                    }
                                    else
                                    {
                                        // Reached when a numeric tag's value fits none of the
                                        // recognised forms.
                                        _logger.LogWarning("{Component} could not find a {Sequence}[{Instance}] value for step {Step} for the generation of data for {Tag}, assigning null value and bad quality", Component, _name, instance, (int?)stepTVQ.Value ?? -1, tag.Name);

                                        if (firstSlice) { tagData.Add(new TVQ { Timestamp = stepTVQ.Timestamp, Value = null, Quality = 0x00 }); }
                                    }

                                    // Stored before later tags are processed, which is what lets a
                                    // later integrate tag find it.
                                    stepTagData[tag.Name] = tagData;
                                    // Only the last non-null point updates the stored value, so
                                    // "null", an empty slice or a failed integrate lookup keeps
                                    // the previous one.
                                    TVQ lastValidTVQ = tagData.LastOrDefault(tvq => tvq.Value != null);
                                    // When no point in the slice has a value, the result has a
                                    // MinValue timestamp and the stored value is left unchanged.
                                    if (lastValidTVQ.Timestamp != DateTime.MinValue)
                                    {
                                        // This stored value feeds "previous", ramp and integrate
                                        // in later slices and steps, and is persisted by
                                        // DisposeAsync.
                                        _sequenceTagData[tag.Name] = lastValidTVQ;
                                    }
                                }

                                // Per-tag read cursors for the buffer loop below.
                                var cursors = new Dictionary<string, int>(stepTagData.Count, StringComparer.Ordinal);
                                // All cursors start at 0, the first point of the slice, for every
                                // tag with data in this slice.
                                foreach (var tagName in stepTagData.Keys)
                                {
                                    cursors[tagName] = 0;
                                }

                                // True while any tag still has points past its cursor; this
                                // decides whether the slice has been fully handed out.
                                bool HasPendingTags()
                                {
                                    foreach (var pair in stepTagData)
                                    {
                                        if (cursors[pair.Key] < pair.Value.Count)
                                        {
                                            return true;
                                        }
                                    }

                                    return false;
                                }

                                // Buffer every point that is due, in chunks, skipping what was already emitted
                                // before the last stop; wait for the rest to fall due.
                                while (HasPendingTags())
                                {
                                    if (cancellationToken.IsCancellationRequested)
                                    {
                                        break;
                                    }

                                    // One snapshot of now per pass, so every tag is cut at the
                                    // same time.
                                    var now = DateTime.UtcNow;

                                    // Tags are visited in sequence order, so within a pass one
                                    // tag's due points are all raised before the next tag's.
                                    foreach (var tag in sequence.Tags)
                                    {
                                        // Tags with nothing generated for this slice are skipped.
                                        if (!stepTagData.TryGetValue(tag.Name, out var tagData))
                                        {
                                            continue;
                                        }

                                        // Points are in ascending time order, so the due range
                                        // runs from the cursor up to the first point still in the
                                        // future.
                                        var cursor = cursors[tag.Name];
                                        var due = cursor;
                                        while (due < tagData.Count && tagData[due].Timestamp <= now)
                                        {
                                            due++;
                                        }

                                        // Nothing new is due for this tag in this pass.
                                        if (due == cursor)
                                        {
                                            continue;
                                        }

                                        // Due points go out in chunks of at most EmitChunk, e.g.
                                        // 12,000 due points become chunks of 5,000, 5,000 and
                                        // 2,000, each paced by PaceDelayMs.
                                        for (var chunkStart = cursor; chunkStart < due; chunkStart += EmitChunk)
                                        {
                                            if (cancellationToken.IsCancellationRequested)
                                            {
                                                break;
                                            }

                                            // The last chunk is cut short at the due index, so no
                                            // future point is raised.
                                            var chunkEnd = int.Min(chunkStart + EmitChunk, due);
                                            List<TVQ>? buffered = null;

                                            for (var n = chunkStart; n < chunkEnd; n++)
                                            {
                                                // Points at or before the stop time were emitted by
                                                // the previous run and are dropped, so a resumed run
                                                // does not raise them again.
                                                if (tagData[n].Timestamp > stoppedTimestamp)
                                                {
                                                    buffered ??= new List<TVQ>(chunkEnd - chunkStart);
                                                    buffered.Add(tagData[n]);
                                                }
                                            }

                                            // The cursor moves past dropped points too, so they
                                            // are never reconsidered.
                                            cursors[tag.Name] = chunkEnd;

                                            // A chunk made only of points already emitted raises
                                            // no event and is not paced.
                                            if (buffered != null && buffered.Count > 0)
                                            {
                                                DataBuffered?.Invoke(this, new DataBufferedEventArgs(tag.Name, buffered));
                                                // The pause after each raised chunk throttles
                                                // back-fill throughput, e.g. 100 chunks take at
                                                // least 10 seconds.
                                                await PaceAsync(cancellationToken).ConfigureAwait(false);
                                            }
                                        }
                                    }

                                    // Points remain only when they lie in the future, so this
                                    // instance has reached real time.
                                    if (HasPendingTags())
                                    {
                                        // Hands the slot back before waiting, since points falling
                                        // due in real time need no back-fill slot.
                                        onCaughtUp();
                                        await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
                                    }
                                }

                                // The slice that reaches the step end finishes the step.
                                if (sliceEnd >= stepEnd)
                                {
                                    break;
                                }

                                // The next slice starts where this one ended, with no gap or
                                // overlap.
                                sliceStart = sliceEnd;
                            }

                            // Once a step ends after the stop time, every later point is newer
                            // than anything emitted before the stop, so the filter is switched
                            // off.
                            if (stoppedTimestamp != DateTime.MinValue && stepEnd > stoppedTimestamp)
                            {
                                stoppedTimestamp = DateTime.MinValue;
                            }

                            // A step ending in the future marks where generation will continue.
                            if (stepEnd > DateTime.UtcNow)
                            {
                                // Records where generation continues. A run stopped during this
                                // step resumes from here instead of re-running the step's start.
                                steps.Add(new TVQ { Timestamp = stepEnd, Value = null, Quality = 255 });
                                _sequenceInstanceSteps[instance] = steps;
                            }

                            // A short awaited delay between steps keeps a long back-fill of very
                            // short steps from running without pause.
                            await Task.Delay(1, cancellationToken).ConfigureAwait(false);

                            // After SlotTenureMs of holding the slot the instance hands it back to
                            // any waiting instance and reacquires it; this does nothing once the
                            // instance has caught up.
                            if ((DateTime.UtcNow - slotAcquired).TotalMilliseconds >= SlotTenureMs)
                            {
                                await yieldSlotAsync().ConfigureAwait(false);
                                slotAcquired = DateTime.UtcNow;
                            }
                        }

                        // Re-stores the list after each full pass of the steps so DisposeAsync
                        // sees the current history.
                        _sequenceInstanceSteps[instance] = steps;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the instance without logging an error.
                    return;
                }
                catch (Exception exception)
                {
                    // Any other failure is logged, and after the back-off the outer loop resumes
                    // from the newest recorded step.
                    _logger.LogError(exception, "{Component} failed to generate data: {Exception}", Component, exception.Message);

                    try
                    {
                        // Waits before retrying so a failure that repeats every cycle does not
                        // spin; cancellation during the wait also ends the instance.
                        await Task.Delay(RetryBackoffMs, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>Drops the oldest steps so at most <see cref="StepHistoryKept"/> remain.</summary>
        private static void TrimSteps(List<TVQ> steps)
        {
            // Lists at or below the limit are left untouched.
            if (steps.Count <= StepHistoryKept)
            {
                return;
            }

            // The oldest entries are dropped and the newest kept, e.g. six steps lose their first
            // two.
            steps.RemoveRange(0, steps.Count - StepHistoryKept);
        }

        /// <summary>
        /// Substitutes [FieldName] / [FieldName, format] placeholders with the field's value, formatting
        /// numeric and date values with the format.
        /// </summary>
        private static string Replace(string template, Dictionary<string, string> fields)
        {
            // Each match is replaced by the callback's result, so every placeholder in the
            // template is resolved independently.
            return Placeholder().Replace(template, match =>
            {
                // Group 1 is the field name; group 2 is the optional format, empty when absent.
                var name = match.Groups[1].Value;

                if (fields.TryGetValue(name, out var fieldValue))
                {
                    var format = match.Groups[2].Value;

                    // Numeric text is formatted with the format, e.g. "7" with "000" gives "007".
                    // An empty format gives the number's default text.
                    if (double.TryParse(fieldValue, CultureInfo.InvariantCulture, out var number))
                    {
                        return number.ToString(format);
                    }

                    // Text that parses as a date is formatted the same way; round-trip parsing
                    // keeps the kind of an "O" timestamp.
                    if (DateTime.TryParse(fieldValue, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var date))
                    {
                        return date.ToString(format);
                    }

                    // Text that is neither a number nor a date is inserted unchanged and the
                    // format is ignored.
                    return fieldValue;
                }

                // A placeholder naming an unknown field stays in the output as written.
                return match.Value;
            });
        }

        /// <summary>
        /// Fills the span from start, inclusive, to end, exclusive, with one point per interval of
        /// about the given seconds.
        /// </summary>
        private static List<TVQ> GenerateFlat(DateTime start, DateTime end, double interval, double value, double noise)
        {
            List<TVQ> data = new();
            Random random = new();

            // The spacing is jittered by up to a sixth of the interval either way, e.g. a 6 s
            // interval gives 5 to 7 s between points.
            for (var timestamp = start; timestamp < end; timestamp = timestamp.AddSeconds(interval + (random.NextDouble() - 0.5) * interval / 3))
            {
                // The deviation magnitude is below half the noise, and its sign is random below,
                // so values stay within ±noise/2 of the target.
                var deviation = 0.5 * noise * random.NextDouble();
                if (random.NextDouble() > 0.5)
                {
                    deviation = -deviation;
                }

                data.Add(new TVQ { Timestamp = timestamp, Value = value + deviation, Quality = 0xc0 });
            }

            return data;
        }

        /// <summary>
        /// Same jittered sampling as GenerateFlat, moving from "from" towards "to" across the span.
        /// </summary>
        private static List<TVQ> GenerateRamp(DateTime start, DateTime end, double interval, double from, double to, double noise)
        {
            List<TVQ> data = new();
            Random random = new();

            TimeSpan duration = end - start;
            // Whole seconds of the span, so a 60.8 s span counts as 60.
            var intervals = (int)duration.TotalSeconds;
            // The change per point is the distance over the expected number of points, e.g. 0 to
            // 10 over 60 s at 10 s gives 6 points and an increment of 10/6.
            var increment = (to - from) / (intervals / interval);
            var value = from;

            for (var timestamp = start; timestamp < end; timestamp = timestamp.AddSeconds(interval + (random.NextDouble() - 0.5) * interval / 3))
            {
                var deviation = 0.5 * noise * random.NextDouble();
                if (random.NextDouble() > 0.5)
                {
                    deviation = -deviation;
                }

                // The increment is applied before each point, so the first point already sits one
                // increment past "from".
                value += increment;

                // Jitter can produce more points than expected, so the value is clamped at the
                // target and stays there.
                if ((increment > 0 && value > to) || (increment < 0 && value < to))
                {
                    value = to;
                }

                // Noise is added on top of the ramp value and does not feed back into it.
                data.Add(new TVQ { Timestamp = timestamp, Value = value + deviation, Quality = 0xc0 });
            }

            return data;
        }

        /// <summary>
        /// Slice span for a step: the fastest scan rate of its flat and ramp values times the per-tag share
        /// of <see cref="MaxPointsPerSlice"/>.  Without such a value the scan rate defaults to 1 s.
        /// </summary>
        private static TimeSpan SliceSpanFor(Sequence sequence, Dictionary<string, List<string>> tagValueSequences, int stepIndex)
        {
            // Holds the smallest scan rate found among this step's flat and ramp values, in
            // seconds; 0 means none found yet.
            double timeBudgetSeconds = 0;

            foreach (var tag in sequence.Tags)
            {
                // Tags without a value for this step do not count.
                if (!tagValueSequences.TryGetValue(tag.Name, out var values) || stepIndex >= values.Count)
                {
                    continue;
                }

                var value = values[stepIndex];
                Match match = ValueFlat().Match(value);
                // Only flat and ramp values produce points at a scan rate, so other kinds are
                // ignored.
                if (!match.Success) { match = ValueRamp().Match(value); }
                if (!match.Success) { continue; }

                // fastest_scan_rate, in seconds.
                var cadenceSeconds = double.Max(1, double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture));
                // The fastest, smallest, rate sets the span so the densest tag stays within the
                // per-tag share.
                if (timeBudgetSeconds == 0 || cadenceSeconds < timeBudgetSeconds)
                {
                    timeBudgetSeconds = cadenceSeconds;
                }
            }

            if (timeBudgetSeconds == 0)
            {
                // With no flat or ramp tag the span is based on 1 s.
                timeBudgetSeconds = 1;
            }

            // The point budget is split across the tags, e.g. 4 tags get 25,000 points each.
            var pointCount = int.Max(1, MaxPointsPerSlice / int.Max(1, sequence.Tags.Count));
            // With a fastest rate of 2 s and 4 tags the span is 2 × 25,000 = 50,000 s; with one
            // tag and no sampled value it is 100,000 s.
            return TimeSpan.FromSeconds(timeBudgetSeconds * pointCount);
        }

        /// <summary>
        /// Awaited after each buffered chunk; cancellation throws from the delay and ends the
        /// instance.
        /// </summary>
        private static async Task PaceAsync(CancellationToken cancellationToken)
        {
            await Task.Delay(PaceDelayMs, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Memory available to the process, cached per process, with a 2 GiB fallback when the runtime
        /// reports none.
        /// </summary>
        private static long MemoryBudgetBytes()
        {
            var budget = Interlocked.Read(in _memoryBudgetBytes);
            if (budget > 0)
            {
                return budget;
            }

            budget = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            if (budget <= 0)
            {
                budget = MemoryBudgetFallbackBytes;
            }

            Interlocked.Exchange(ref _memoryBudgetBytes, budget);
            return budget;
        }

        /// <summary>
        /// Memory-in-use sample from the GC memory load, falling back to the working set, cached for
        /// <see cref="MemorySampleTtlMs"/>.
        /// </summary>
        private static long SampledMemoryUsedBytes()
        {
            var now = Environment.TickCount64;
            var stamp = Interlocked.Read(in _memorySampleStampMs);
            if (stamp != long.MinValue && now - stamp < MemorySampleTtlMs)
            {
                return Interlocked.Read(in _memoryUsedSample);
            }

            var sample = GC.GetGCMemoryInfo().MemoryLoadBytes;
            if (sample <= 0)
            {
                sample = Environment.WorkingSet;
            }

            Interlocked.Exchange(ref _memoryUsedSample, sample);
            Interlocked.Exchange(ref _memorySampleStampMs, now);
            return sample;
        }

        private static long _memorySampleStampMs = long.MinValue;

        /// <summary>
        /// Integrates the input values over time in units of the timebase, each value holding until the
        /// next one, continuing from <paramref name="start"/>.
        /// </summary>
        private static List<TVQ> GenerateIntegral(TimeSpan timebase, List<TVQ> inputTVQs, double start = 0)
        {
            // Capacity for one output per input point, though the first input never produces one.
            var outputTVQs = new List<TVQ>(inputTVQs.Count);
            // The running total starts from the caller's value, either the tag's last stored value
            // or zero for a restarting integral.
            var total = start;

            // At least two points are needed to form an interval, so zero or one input returns an
            // empty list.
            if (inputTVQs.Count > 1)
            {
                var last = inputTVQs[0];

                for (var i = 1; i < inputTVQs.Count; i++)
                {
                    var interval = inputTVQs[i].Timestamp - last.Timestamp;
                    // Left-rectangle rule: the earlier value holds across the interval, e.g. 60
                    // per minute held for 30 s adds 60 × 30/60 = 30.
                    total += Convert.ToDouble(last.Value, CultureInfo.InvariantCulture) * interval.TotalSeconds / timebase.TotalSeconds;

                    // The output is stamped at the later point and carries its quality.
                    outputTVQs.Add(new TVQ
                    {
                        Timestamp = inputTVQs[i].Timestamp,
                        Value = total,
                        Quality = inputTVQs[i].Quality
                    });

                    // The current point becomes the left end of the next interval.
                    last = inputTVQs[i];
                }
            }

            return outputTVQs;
        }

        /// <summary>One uniformly random value between the bounds - a whole number when both bounds are whole.</summary>
        private static List<TVQ> GenerateRandom(DateTime start, double minimum, double maximum)
        {
            // Always returns exactly one point at the given start timestamp.
            List<TVQ> data = new();
            Random random = new();

            // Bounds whose text parses as whole numbers take the integer path, so random(1, 3)
            // yields a whole number.
            if (long.TryParse(minimum.ToString(), CultureInfo.InvariantCulture, out var low) && int.TryParse(maximum.ToString(), CultureInfo.InvariantCulture, out var high))
            {
                var lower = long.Min(low, high);
                var upper = long.Max(high, low);
                // Rounding to the nearest integer makes both bounds reachable, e.g. 1 + U × 2
                // rounds to 1, 2 or 3.
                var value = Convert.ToInt64(random.NextDouble() * (upper - lower) + lower);
                data.Add(new TVQ { Timestamp = start, Value = value, Quality = 0xc0 });
            }
            else
            {
                var lower = double.Min(minimum, maximum);
                var upper = double.Max(maximum, minimum);
                // Otherwise a uniform double in [lower, upper), e.g. random(0.5, 1.5) yields 0.5 +
                // U.
                var value = random.NextDouble() * (upper - lower) + lower;
                data.Add(new TVQ { Timestamp = start, Value = value, Quality = 0xc0 });
            }

            return data;
        }

        /// <summary>
        /// Matches comma-separated "min-max" or "min-max/step" elements, each number optionally
        /// negative and decimal; for a single element, group 2 is the minimum, group 4 the maximum
        /// and group 7 the step.
        /// </summary>
        [GeneratedRegex(@"^((-?\d+(\.\d+)?)-(-?\d+(\.\d+)?)(/(-?\d+(\.\d+)?))?)(,\s*((-?\d+(\.\d+)?)-(-?\d+(\.\d+)?)(/(-?\d+(\.\d+)?))?))*$")]
        private static partial Regex RangeWithOptionalStep();

        /// <summary>
        /// Matches comma-separated "number*count" pairs such as "0*2, 5*3"; the number may be
        /// negative or decimal, the count is plain digits.
        /// </summary>
        [GeneratedRegex(@"^(-?\d+(\.\d+)?\*\d+)(,\s*-?\d+(\.\d+)?\*\d+)*$")]
        private static partial Regex NumberMultiplierPairs();

        /// <summary>
        /// Matches comma-separated "name*count" pairs where the name starts with a letter followed
        /// by letters or digits, such as "pump*2".
        /// </summary>
        [GeneratedRegex(@"^([a-zA-Z][a-zA-Z0-9]*\*\d+)(,\s*[a-zA-Z][a-zA-Z0-9]*\*\d+)*$")]
        private static partial Regex StringMultiplierPairs();

        /// <summary>
        /// Matches comma-separated numbers, each optionally negative and decimal; it is tried after
        /// the range and pair forms, which it would not match anyway.
        /// </summary>
        [GeneratedRegex(@"^-?\d*(\.\d+)?(,\s*-?\d*(\.\d+)?)*$")]
        private static partial Regex Numbers();

        /// <summary>
        /// Matches any list of non-empty comma-separated items; tried last as the catch-all for
        /// string values.
        /// </summary>
        [GeneratedRegex(@"^([^,]+)(, *[^,]+)*$")]
        private static partial Regex Strings();

        /// <summary>
        /// Matches "[name]" or "[name, format]". Name and format allow only word characters,
        /// whitespace and dots, so a format with other characters, such as '-' or ':', leaves the
        /// whole placeholder unmatched.
        /// </summary>
        [GeneratedRegex(@"\[([\w\s.]+)(?:,\s*([\w\s.]+))?\]")]
        private static partial Regex Placeholder();

        /// <summary>Step value: a fixed integer or a random((minimum), (maximum)) range.</summary>
        [GeneratedRegex(@"^-?\d+$|^random\((-?\d+),\s*(-?\d+)\)$")]
        private static partial Regex StepValue();

        /// <summary>Step duration: minutes, or random((minimum), (maximum)) minutes.</summary>
        [GeneratedRegex(@"^\d+(\.\d+)?$|^random\((\d+(\.\d+)?),\s*(\d+(\.\d+)?)\)$")]
        private static partial Regex StepDuration();

        /// <summary>Tag value: flat((fastest_scan_rate), (value)[, (noise)]) - fastest_scan_rate in seconds.</summary>
        [GeneratedRegex(@"^flat\((-?\d+(\.\d+)?),\s*(-?\d+(\.\d+)?)(?:,\s*(-?\d+(\.\d+)?))?\)$")]
        private static partial Regex ValueFlat();

        /// <summary>Tag value: ramp((fastest_scan_rate), (rampto)[, (noise)]) - fastest_scan_rate in seconds.</summary>
        [GeneratedRegex(@"^ramp\((-?\d+(\.\d+)?),\s*(-?\d+(\.\d+)?)(?:,\s*(-?\d+(\.\d+)?))?\)$")]
        private static partial Regex ValueRamp();

        /// <summary>Tag value: random((minimum), (maximum)), allowing negative and decimal bounds.</summary>
        [GeneratedRegex(@"random\((-?\d+(?:\.\d+)?),\s*(-?\d+(?:\.\d+)?)\)")]
        private static partial Regex ValueRandom();

        /// <summary>Tag value: integrate((tag), (timebase)[, (true/false - true restarts the integral at zero with each step)]).</summary>
        [GeneratedRegex(@"^integrate\(([\w\s\[\].,-]+),\s*(second|minute|hour)(?:,\s*(true|false|1|0))?\)$")]
        private static partial Regex ValueIntegrate();
    }
}
