/*
 * Aligns several time-ordered point streams into rows that share one timestamp, with one
 * translation point per stream in stream order. Transpose() merges the lists gathered by
 * AddRetrievedPointList and caches the rows. Transpose(periodStart, periodEnd) then walks that
 * cache with a cursor that persists between calls, so periods must come in ascending order until
 * Reset() rewinds it. TransposeStreaming is a separate static path that pulls from async streams
 * and marks each cell as exact or carried. Samples become cells through CreateTranslationPoint,
 * which accepts only double and string points.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Selravo.Core.Analytics.Abstractions.Data;

namespace Selravo.Core.Analytics.Normalization
{
    public class Translations<T> where T : IDataPoint
    {
        /// <summary>
        /// One inner list per stream, in the order added; the list index becomes the column index
        /// in every row.
        /// </summary>
        private readonly List<List<T>> _points = new List<List<T>>();

        /// <summary>
        /// Row cache built by Transpose(). It stays null until the first build, which is how the
        /// period overload knows to build it.
        /// </summary>
        private List<TranslationRow> _translationRows;
        /// <summary>
        /// Cursor over the cached rows. Holding it as non-generic IEnumerator boxes the list's
        /// struct enumerator once, so its position survives between period calls.
        /// </summary>
        private IEnumerator _enumerator;
        /// <summary>
        /// True before the cursor exists and after it has passed the last row.
        /// </summary>
        private bool _enumeratorFinished = true;
        /// <summary>
        /// Last row the cursor moved past, used to fill a period that has no row exactly at its
        /// start.
        /// </summary>
        private TranslationRow _translationRowPrevious;

        /// <summary>
        /// The period overload builds the cache only while it is null, so a stream added after that
        /// is ignored there until Transpose() runs again.
        /// </summary>
        public void AddRetrievedPointList(List<T> retrievedPointList)
        {
            _points.Add(retrievedPointList);
        }

        /// <summary>
        /// Merges all streams into rows whose timestamps strictly increase. Each pass picks the
        /// smallest pending timestamp. A stream contributes its pending point if it is not later
        /// than that timestamp, otherwise the last point it moved past. The rows replace the cache
        /// and are returned.
        /// </summary>
        public List<TranslationRow> Transpose()
        {
            _translationRows = new List<TranslationRow>();
            // With no streams, an empty list is cached and returned.
            if (_points.Count == 0)
            {
                return _translationRows;
            }

            DateTime last = DateTime.MinValue;
            DateTime current = DateTime.MinValue;
            bool currentSet = false;
            bool foundCurrent = false;
            int currentIndex = -1;
            int finished = 0;

            // Per-stream state
            bool[] hasPoint = new bool[_points.Count];
            // buffer[i] holds the point stream i most recently moved past. It is repeated in rows
            // until the stream's pending point falls due.
            T[] buffer = new T[_points.Count];
            // List<T>.Enumerator is a struct, so each one is advanced in place through its array
            // slot; copying it into a local would advance only the copy.
            List<T>.Enumerator[] enumerators = new List<T>.Enumerator[_points.Count];

            while (true)
            {
                // Per-row points list
                List<ITranslationPoint> rowPoints = new List<ITranslationPoint>();

                // First iteration: initialize all streams
                if (!currentSet)
                {
                    // The first pass puts every stream's first point into the first row. Current
                    // ends as the latest of those first timestamps: first points at 10:00 and
                    // 10:03 give a first row at 10:03.
                    for (int i = 0; i < enumerators.Length; i++)
                    {
                        enumerators[i] = _points[i].GetEnumerator();
                        hasPoint[i] = enumerators[i].MoveNext();
                        if (hasPoint[i])
                        {
                            if (!currentSet)
                            {
                                current = enumerators[i].Current.Timestamp;
                                currentSet = true;
                            }
                            else if (current < enumerators[i].Current.Timestamp)
                            {
                                current = enumerators[i].Current.Timestamp;
                            }

                            buffer[i] = enumerators[i].Current;
                            ITranslationPoint translationPoint = CreateTranslationPoint(enumerators[i].Current);
                            rowPoints.Add(translationPoint);
                        }
                    }

                    // Every list was empty, so no rows are produced.
                    if (!currentSet)
                    {
                        break;
                    }

                    TranslationRow firstRow = new TranslationRow(current, rowPoints);
                    _translationRows.Add(firstRow);
                    last = current;
                }
                else
                {
                    // Advance previously used current stream(s)
                    if (currentIndex == -1)
                    {
                        // currentIndex is -1 only on the pass after the first row. Every stream
                        // then moves past its first point, whose value stays in buffer.
                        for (int i = 0; i < enumerators.Length; i++)
                        {
                            if (hasPoint[i])
                            {
                                buffer[i] = enumerators[i].Current;
                                hasPoint[i] = enumerators[i].MoveNext();
                            }
                        }
                    }

                    // Later passes advance only the stream whose point set the previous row's
                    // timestamp.
                    if (currentIndex >= 0 && hasPoint[currentIndex])
                    {
                        buffer[currentIndex] = enumerators[currentIndex].Current;
                        hasPoint[currentIndex] = enumerators[currentIndex].MoveNext();
                    }

                    finished = 0;
                    foundCurrent = false;

                    // Determine next current timestamp
                    for (int i = 0; i < enumerators.Length; i++)
                    {
                        // Finds the smallest pending timestamp. On a tie the lowest stream index
                        // wins because the comparison below is strict. Streams already exhausted
                        // are counted in finished.
                        if (!foundCurrent)
                        {
                            if (hasPoint[i])
                            {
                                foundCurrent = true;
                                current = enumerators[i].Current.Timestamp;
                                currentIndex = i;
                            }
                            else
                            {
                                finished++;
                            }
                        }
                        else
                        {
                            if (hasPoint[i])
                            {
                                if (enumerators[i].Current.Timestamp < current)
                                {
                                    current = enumerators[i].Current.Timestamp;
                                    currentIndex = i;
                                }
                            }
                            else
                            {
                                finished++;
                            }
                        }
                    }

                    // Add points for all streams
                    for (int i = 0; i < enumerators.Length; i++)
                    {
                        // A pending point is used only once it is due at the row timestamp.
                        // Otherwise, or when the stream is exhausted, the buffered earlier point
                        // is repeated.
                        if (hasPoint[i])
                        {
                            if (current >= enumerators[i].Current.Timestamp)
                            {
                                rowPoints.Add(CreateTranslationPoint(enumerators[i].Current));
                            }
                            else
                            {
                                rowPoints.Add(CreateTranslationPoint(buffer[i]));
                            }
                        }
                        else
                        {
                            rowPoints.Add(CreateTranslationPoint(buffer[i]));
                        }
                    }

                    // Stop when there will be no variation on the last available points from all streams
                    if (finished >= enumerators.Length)
                    {
                        // All streams are exhausted, so this pass found no new timestamp and its
                        // row is discarded.
                        break;
                    }

                    // Only a strictly later timestamp makes a row. When two streams share a
                    // timestamp, the row is written when the first of them is chosen. The pass
                    // that advances the first stream then picks the same timestamp from the other
                    // and adds nothing.
                    if (last < current)
                    {
                        last = current;

                        TranslationRow row = new TranslationRow(current, rowPoints);
                        _translationRows.Add(row);
                    }
                }
            }

            return _translationRows;
        }

        /// <summary>
        /// Returns cached rows in the half-open period [periodStart, periodEnd), building the cache
        /// on first use. If no row sits exactly at periodStart but an earlier one exists, its
        /// points come first under the periodStart timestamp. For example, rows at 10:00 and 10:05
        /// with period 10:02 to 10:04 give one row, stamped 10:02, holding the 10:00 points.
        /// </summary>
        public List<TranslationRow> Transpose(DateTime periodStart, DateTime periodEnd)
        {
            List<TranslationRow> list = new List<TranslationRow>();

            // Initialize the iterator if needed
            if (_enumerator == null)
            {
                if (_translationRows is null)
                {
                    Transpose();
                }

                _enumerator = _translationRows?.GetEnumerator();
                // An empty cache leaves the cursor finished, so every later call returns an empty
                // list.
                _enumeratorFinished = _enumerator?.MoveNext() == false;
                if (!_enumeratorFinished && _enumerator != null)
                {
                    _translationRowPrevious = (TranslationRow)_enumerator.Current;
                }
            }

            // Skips rows before the period, remembering the last one skipped.
            while (!_enumeratorFinished && ((TranslationRow)_enumerator.Current).Timestamp < periodStart)
            {
                _translationRowPrevious = (TranslationRow)_enumerator.Current;
                _enumeratorFinished = _enumerator.MoveNext() == false;
            }

            if (_translationRowPrevious != null && _translationRowPrevious.Timestamp < periodStart
                && (_enumeratorFinished || ((TranslationRow)_enumerator.Current).Timestamp != periodStart))
            {
                // No exact match: return previous row with requested timestamp
                TranslationRow translationRow = new TranslationRow(periodStart, _translationRowPrevious.Points.ToList());
                list.Add(translationRow);
            }

            while (!_enumeratorFinished)
            {
                var enumerator = (TranslationRow)_enumerator.Current;

                // A row at or after periodEnd ends the call without being consumed, so the cursor
                // rests on it. A call whose period begins at this periodEnd starts there; an
                // earlier period needs Reset() first.
                if (enumerator.Timestamp >= periodStart && enumerator.Timestamp < periodEnd)
                {
                    list.Add(enumerator);
                }
                else if (enumerator.Timestamp >= periodEnd)
                {
                    break;
                }

                _translationRowPrevious = enumerator;
                _enumeratorFinished = _enumerator.MoveNext() == false;
            }

            return list;
        }

        /// <summary>
        /// Merges async streams row by row without caching. Each row takes the smallest pending
        /// timestamp, and every stream with a point exactly there contributes it uncarried and
        /// advances, so equal timestamps share one row. Other streams repeat their last emitted
        /// point as carried, or give an empty carried cell before they have one. For streams A at 1
        /// and 3 and B at 2, the rows are 1 [A1, empty], 2 [A1 carried, B2] and 3 [A3, B2 carried].
        /// </summary>
        public static async IAsyncEnumerable<TranslationRow> TransposeStreaming(
            IReadOnlyList<IAsyncEnumerable<T>> referenceStreams,
            DateTime? periodStart = null,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            if (referenceStreams == null)
            {
                throw new ArgumentNullException(nameof(referenceStreams));
            }

            int streamCount = referenceStreams.Count;
            if (streamCount == 0)
            {
                yield break;
            }

            // All arrays are indexed by stream, matching row columns. buffers holds each stream's
            // next pending point.
            var enumerators = new IAsyncEnumerator<T>[streamCount];
            var buffers = new T[streamCount];
            var hasBuffered = new bool[streamCount];
            var lastEmittedPoints = new T[streamCount];
            var hasLastEmittedPoint = new bool[streamCount];

            try
            {
                for (int i = 0; i < streamCount; i++)
                {
                    // The token goes to every source. Through EnumeratorCancellation this method
                    // also receives a token supplied via WithCancellation.
                    enumerators[i] = referenceStreams[i].GetAsyncEnumerator(cancellationToken);
                    hasBuffered[i] = await enumerators[i].MoveNextAsync().ConfigureAwait(false);
                    // A Boundary point at the head of a stream is not emitted in a row; it only
                    // seeds the value carried forward. Boundary points later in a stream are
                    // treated as ordinary samples.
                    if (hasBuffered[i] && enumerators[i].Current.Boundary)
                    {
                        lastEmittedPoints[i] = enumerators[i].Current;
                        hasLastEmittedPoint[i] = true;
                        hasBuffered[i] = await enumerators[i].MoveNextAsync().ConfigureAwait(false);
                    }

                    if (hasBuffered[i])
                    {
                        buffers[i] = enumerators[i].Current;
                    }
                }

                // With periodStart set, a row stamped periodStart is yielded first when some
                // stream has a boundary seed and no stream has a buffered point at or before
                // periodStart. The period then opens with the carried seeds.
                if (periodStart != null)
                {
                    DateTime periodStartValue = periodStart.Value;
                    bool hasLastEmittedPointBeforePeriod = false;
                    for (int i = 0; i < streamCount; i++)
                    {
                        if (hasLastEmittedPoint[i])
                        {
                            hasLastEmittedPointBeforePeriod = true;
                            break;
                        }
                    }

                    // hasFutureSample is true when some stream has a buffered point at or before
                    // periodStart; the merged rows then already reach periodStart, so no opening
                    // row is added.
                    bool hasFutureSample = false;
                    for (int i = 0; i < streamCount; i++)
                    {
                        if (hasBuffered[i] && buffers[i].Timestamp <= periodStartValue)
                        {
                            hasFutureSample = true;
                            break;
                        }
                    }

                    if (hasLastEmittedPointBeforePeriod && !hasFutureSample)
                    {
                        List<ITranslationPoint> initialRowPoints = new List<ITranslationPoint>(streamCount);
                        for (int i = 0; i < streamCount; i++)
                        {
                            if (hasLastEmittedPoint[i])
                            {
                                initialRowPoints.Add(CreateTranslationPoint(lastEmittedPoints[i], carried: true));
                            }
                            else
                            {
                                initialRowPoints.Add(CreateEmptyCarriedPoint());
                            }
                        }

                        yield return new TranslationRow(periodStartValue, initialRowPoints);
                    }
                }

                while (true)
                {
                    // Checked once per row, so cancellation stops the merge before the next row is
                    // built.
                    cancellationToken.ThrowIfCancellationRequested();

                    bool foundTimestamp = false;
                    DateTime rowTimestamp = DateTime.MinValue;
                    for (int i = 0; i < streamCount; i++)
                    {
                        if (!hasBuffered[i])
                        {
                            continue;
                        }

                        DateTime candidateTimestamp = buffers[i].Timestamp;
                        if (!foundTimestamp || candidateTimestamp < rowTimestamp)
                        {
                            rowTimestamp = candidateTimestamp;
                            foundTimestamp = true;
                        }
                    }

                    // No stream has a buffered point left, so the merge ends.
                    if (!foundTimestamp)
                    {
                        break;
                    }

                    List<ITranslationPoint> rowPoints = new List<ITranslationPoint>(streamCount);
                    for (int i = 0; i < streamCount; i++)
                    {
                        if (hasBuffered[i] && buffers[i].Timestamp == rowTimestamp)
                        {
                            T exactPoint = buffers[i];
                            rowPoints.Add(CreateTranslationPoint(exactPoint, carried: false));
                            lastEmittedPoints[i] = exactPoint;
                            hasLastEmittedPoint[i] = true;
                            hasBuffered[i] = await enumerators[i].MoveNextAsync().ConfigureAwait(false);
                            // The slot is cleared with default once its stream ends; hasBuffered
                            // guards every read of it.
                            buffers[i] = hasBuffered[i] ? enumerators[i].Current : default;
                        }
                        else if (hasLastEmittedPoint[i])
                        {
                            rowPoints.Add(CreateTranslationPoint(lastEmittedPoints[i], carried: true));
                        }
                        else
                        {
                            rowPoints.Add(CreateEmptyCarriedPoint());
                        }
                    }

                    yield return new TranslationRow(rowTimestamp, rowPoints);

                }
            }
            finally
            {
                // Runs when the merge ends, on an exception or cancellation, and when the consumer
                // disposes the iterator early. Slots stay null for streams never opened, for
                // example when an earlier MoveNextAsync threw.
                for (int i = 0; i < streamCount; i++)
                {
                    if (enumerators[i] != null)
                    {
                        await enumerators[i].DisposeAsync().ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Creates an ITranslationPoint from a data point
        /// </summary>
        /// <param name="dataPoint">The data point to convert</param>
        /// <param name="carried">Whether the data point is carried from a previous value</param>
        /// <returns>An ITranslationPoint</returns>
        /// <exception cref="NotSupportedException">Thrown when the data point type is not supported</exception>
        private static ITranslationPoint CreateTranslationPoint(T dataPoint, bool carried)
        {
            ITranslationPoint point;

            // Dispatch is on the runtime type of the point, so with T as IDataPoint one call site
            // serves double and string streams alike. The exception message names T, not the
            // runtime type.
            if (dataPoint is IDoubleDataPoint dp)
            {
                point = new DoubleTranslationPoint(dp.Value, dp.Quality, carried);
            }
            else if (dataPoint is IStringDataPoint stringDp)
            {
                point = new StringTranslationPoint(stringDp.Value, stringDp.Quality, carried);
            }
            else
            {
                throw new NotSupportedException($"Data point type {typeof(T)} is not supported");
            }

            return point;
        }

        private static ITranslationPoint CreateEmptyCarriedPoint()
        {
            // The kind of an empty cell follows T, not any actual point. Only a T that implements
            // IStringDataPoint yields a string cell; for IDataPoint it is a double cell with null
            // value and quality 0.
            if (typeof(IStringDataPoint).IsAssignableFrom(typeof(T)))
            {
                return new StringTranslationPoint(null, 0, true);
            }

            return new DoubleTranslationPoint(null, 0, true);
        }

        /// <summary>
        /// Creates an ITranslationPoint from a data point
        /// </summary>
        /// <param name="dataPoint">The data point to convert</param>
        /// <returns>An ITranslationPoint</returns>
        /// <exception cref="NotSupportedException">Thrown when the data point type is not supported</exception>
        private ITranslationPoint CreateTranslationPoint(T dataPoint)
        {
            // Used by Transpose(). Its cells keep the default Carried of false, even when a
            // buffered earlier point is repeated.
            ITranslationPoint point;

            if (dataPoint is IDoubleDataPoint dp)
            {
                point = new DoubleTranslationPoint(dp.Value, dp.Quality);
            }
            else if (dataPoint is IStringDataPoint stringDp)
            {
                point = new StringTranslationPoint(stringDp.Value, stringDp.Quality);
            }
            else
            {
                throw new NotSupportedException($"Data point type {typeof(T)} is not supported");
            }

            return point;
        }

        public void Reset()
        {
            // Rewinds only the period cursor. The cached rows and collected streams are kept, so
            // the next period call reuses the cache rather than rebuilding it.
            _enumerator = null;
            _translationRowPrevious = null;
            _enumeratorFinished = true;
        }
    }

    /// <summary>
    /// Non-generic form with T as IDataPoint, for streams whose point types are mixed or not fixed.
    /// </summary>
    public class Translations : Translations<IDataPoint>
    {
    }
}
