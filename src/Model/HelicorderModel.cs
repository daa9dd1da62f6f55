/*
 * Models a helicorder display as a list of fixed-length time rows, each reducing raw integer
 * samples to a min and a max per bin. Realign rebuilds the row list for a window that ends at an
 * anchor time, reusing rows from a memory cache keyed by start time. IngestSamples routes each
 * incoming chunk to every row it overlaps, and the two lookup methods convert between a row
 * position and a UTC time. A model-wide lock guards the row list and cache, a per-row lock guards
 * each row's binning and serialization, and a version counter rises after each change so viewers
 * can notice it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BelriFen.Model
{
    public sealed class HelicorderRow
    {
        public long StartEpochMs { get; }
        public long EndEpochMs { get; }
        public int BinsPerSecond { get; }
        public int BinCount { get; }
        public float[] MinValues { get; }
        public float[] MaxValues { get; }
        public bool[] HasData { get; }

        /// <summary>
        /// Both times are derived from the stored Unix milliseconds and come back with UTC kind.
        /// </summary>
        public DateTime StartTimeUtc => DateTimeOffset.FromUnixTimeMilliseconds(StartEpochMs).UtcDateTime;
        public DateTime EndTimeUtc => DateTimeOffset.FromUnixTimeMilliseconds(EndEpochMs).UtcDateTime;

        /// <summary>
        /// Taken by AddSamples and WriteToStream so that binning and serialization of one row don't
        /// interleave.
        /// </summary>
        private readonly object _lock = new object();

        public HelicorderRow(long startEpochMs, int minutesPerLine, int binsPerSecond = 2)
        {
            StartEpochMs = startEpochMs;
            // Example: 30 minutes per line gives an end 1,800,000 ms after the start and, at 2
            // bins per second, 3600 bins, each covering 500 ms.
            EndEpochMs = startEpochMs + minutesPerLine * 60L * 1000L;
            // Values below 1 are raised to 1, so a row always has at least one bin per second.
            BinsPerSecond = Math.Max(1, binsPerSecond);
            BinCount = minutesPerLine * 60 * BinsPerSecond;
            
            MinValues = new float[BinCount];
            MaxValues = new float[BinCount];
            HasData = new bool[BinCount];
        }

        public void AddSamples(long chunkStartMs, double sampleRate, int[] rawData)
        {
            if (rawData == null || rawData.Length == 0 || sampleRate <= 0) return;

            // Bloqueamos la matriz para que no reciba datos mientras se serializa (guarda en disco).
            lock (_lock)
            {
                double dtMs = 1000.0 / sampleRate;
                int firstIdx = 0;

                // When the chunk starts before the row, indexes up to the row start are skipped.
                // At 100 Hz (dtMs 10), a chunk starting 10,000 ms early skips floor(1000) - 1 =
                // 999 samples, one fewer than exact, so rounding of i * dtMs can't skip the first
                // sample inside the row; the t < StartEpochMs test drops the extra one.
                if (chunkStartMs < StartEpochMs)
                {
                    double offset = StartEpochMs - chunkStartMs;
                    firstIdx = (int)Math.Max(0, Math.Floor(offset / dtMs) - 1);
                }

                for (int i = firstIdx; i < rawData.Length; i++)
                {
                    // Sample times come from the chunk start plus i periods, rounded to whole
                    // milliseconds.
                    long t = chunkStartMs + (long)Math.Round(i * dtMs);
                    
                    if (t < StartEpochMs) continue;
                    // Later indexes have later times, so the first sample past the row end ends
                    // the loop.
                    if (t >= EndEpochMs) break;

                    // Maneja correctamente resoluciones de 2Hz, 50Hz, 100Hz, 200Hz, etc.
                    int bin = (int)((t - StartEpochMs) * BinsPerSecond / 1000L);
                    
                    // The bin index is elapsed ms times bins per second, divided by 1000 with
                    // integer truncation: 1500 ms into a row at 2 bins per second lands in bin 3.
                    if (bin >= 0 && bin < BinCount)
                    {
                        float val = rawData[i];
                        
                        // The first sample in a bin sets both extremes, because the arrays start
                        // at zero and a zero would otherwise stay as a false min or max.
                        if (!HasData[bin])
                        {
                            MinValues[bin] = val;
                            MaxValues[bin] = val;
                            HasData[bin] = true;
                        }
                        else
                        {
                            if (val < MinValues[bin]) MinValues[bin] = val;
                            if (val > MaxValues[bin]) MaxValues[bin] = val;
                        }
                    }
                }
            }
        }

        public void WriteToStream(System.IO.BinaryWriter writer)
        {
            // Es obligatorio el lock para evitar que AddSamples escriba en medio del guardado
            lock (_lock)
            {
                // A fixed header of two Int64 and two Int32 values comes first. Then each bin gets
                // one bool, followed by min and max floats only when the bin is filled, so a row's
                // size depends on how many bins hold data.
                writer.Write(StartEpochMs);
                writer.Write(EndEpochMs);
                writer.Write(BinsPerSecond);
                writer.Write(BinCount);

                for (int i = 0; i < BinCount; i++)
                {
                    writer.Write(HasData[i]);
                    if (HasData[i])
                    {
                        writer.Write(MinValues[i]);
                        writer.Write(MaxValues[i]);
                    }
                }
            }
        }
        
        public static HelicorderRow ReadFromStream(System.IO.BinaryReader reader)
        {
            // Reads in the order WriteToStream writes. Any exception, including a truncated
            // stream, returns null, which the cache's read loops treat as the end of usable rows.
            try 
            {
                long start = reader.ReadInt64();
                long end = reader.ReadInt64();
                int binsPerSec = reader.ReadInt32();
                int count = reader.ReadInt32();

                // The line length is recovered from the stored times as whole minutes, and the
                // constructor recomputes the bin count from it, so the stored count and the new
                // row's count can differ.
                int minutes = (int)((end - start) / 60000);
                var row = new HelicorderRow(start, minutes, binsPerSec);

                // Stored bins beyond the new row's count are read and discarded below, which keeps
                // the reader at the start of the next row; if fewer bins are stored, the remaining
                // bins stay empty.
                int binsToKeep = Math.Min(count, row.BinCount);

                for (int i = 0; i < binsToKeep; i++)
                {
                    bool hasData = reader.ReadBoolean();
                    row.HasData[i] = hasData;
                    if (hasData)
                    {
                        row.MinValues[i] = reader.ReadSingle();
                        row.MaxValues[i] = reader.ReadSingle();
                    }
                }

                // Si el archivo tiene basura extra (por error), leemos y tiramos
                for (int i = binsToKeep; i < count; i++)
                {
                    if (reader.ReadBoolean()) 
                    {
                        reader.ReadSingle(); reader.ReadSingle();
                    }
                }

                return row;
            }
            catch { return null; }
        }
    }

    public sealed class HelicorderModel
    {
        public EarthwormSCNL SCNL { get; }
        public int TotalHours { get; private set; }
        public int MinutesPerLine { get; private set; }
        public int BinsPerSecond { get; }

        private int _version = 0;
        /// <summary>
        /// Read with Volatile and bumped with Interlocked so other threads see each increment; the
        /// number only means something when compared with an earlier reading.
        /// </summary>
        public int Version => Volatile.Read(ref _version);

        public void MarkChanged()
        {
            Interlocked.Increment(ref _version);
        }

        public List<HelicorderRow> GetRowsSnapshot()
        {
            lock (_lock)
            {
                // A new list, so callers can enumerate it without the lock; the rows inside are
                // the same objects and keep changing.
                return Rows.ToList();
            }
        }
        public void CacheRow(HelicorderRow row)
        {
            if (row == null) return;
            lock (_lock)
            {
                // Rows with no filled bin are not cached, so a later Realign builds a fresh row
                // for that start.
                if (row.HasData.Any(b => b))
                    _memoryCache[row.StartEpochMs] = row;
            }
        }
        /// <summary>
        /// Vacía el caché en memoria de filas ya cargadas desde disco.
        /// </summary>
        public void ClearMemoryCache()
        {
            lock (_lock)
            {
                _memoryCache.Clear();
            }
        }

        /// <summary>
        /// Public, but the model's own methods only touch it under _lock; GetRowsSnapshot gives
        /// other code a copy.
        /// </summary>
        public List<HelicorderRow> Rows { get; } = new List<HelicorderRow>();
        /// <summary>
        /// Keyed by row start in Unix ms; holds rows from earlier windows and from disk, and
        /// Realign trims it to MaxCachedRows.
        /// </summary>
        private readonly Dictionary<long, HelicorderRow> _memoryCache = new Dictionary<long, HelicorderRow>();
        private readonly object _lock = new object();
        private const int MaxCachedRows = 500;

        public HelicorderModel(EarthwormSCNL scnl, int totalHours = 12, int minutesPerLine = 30, int binsPerSecond = 2)
        {
            SCNL = scnl;
            TotalHours = Math.Clamp(totalHours, 1, 48);
            // Only 15, 30 and 60 are accepted, and each divides an hour, so TotalHours * 60 /
            // MinutesPerLine is exact; any other value falls back to 30.
            MinutesPerLine = (minutesPerLine == 15 || minutesPerLine == 30 || minutesPerLine == 60) ? minutesPerLine : 30;
            BinsPerSecond = Math.Max(1, binsPerSecond);
        }
        public void Realign(DateTime anchorUtc, int totalHours, int minutesPerLine)
        {
            lock (_lock)
            {
                TotalHours = Math.Clamp(totalHours, 1, 48);
                MinutesPerLine = (minutesPerLine == 15 || minutesPerLine == 30 || minutesPerLine == 60) ? minutesPerLine : 30;

                // Floors the anchor to a line boundary: 14:47:23.500 with 30-minute lines gives
                // mod 17 and a floor of 14:30:00.000. With 12 hours that makes 24 lines and a
                // first start of 14:30 minus 23 * 30 minutes, which is 03:00, so the last line
                // holds the anchor.
                int mod = anchorUtc.Minute % MinutesPerLine;
                var floor = anchorUtc.AddMinutes(-mod).AddSeconds(-anchorUtc.Second).AddMilliseconds(-anchorUtc.Millisecond);

                int linesCount = TotalHours * 60 / MinutesPerLine;
                var firstLineStart = floor.AddMinutes(-(linesCount - 1) * MinutesPerLine);

                // Guardar filas activas en caché de memoria
                foreach (var row in Rows)
                {
                    // Current rows that hold data are stored before Rows.Clear so that moving the
                    // window back can restore them.
                    if (row.HasData.Any(b => b))
                        _memoryCache[row.StartEpochMs] = row;
                }

                // Limpiar caché si crece demasiado
                if (_memoryCache.Count > MaxCachedRows)
                {
                    // Evicts the smallest keys, which are the earliest start times, until exactly
                    // MaxCachedRows remain.
                    foreach (var key in _memoryCache.Keys.OrderBy(k => k).Take(_memoryCache.Count - MaxCachedRows).ToList())
                        _memoryCache.Remove(key);
                }

                Rows.Clear();
                for (int i = 0; i < linesCount; i++)
                {
                    var lineStart = firstLineStart.AddMinutes(i * MinutesPerLine);
                    // The zero offset treats the DateTime as UTC; DateTimeOffset throws when given
                    // a Local-kind value whose zone isn't at UTC, so the anchor should be UTC or
                    // Unspecified.
                    var lineStartMs = new DateTimeOffset(lineStart, TimeSpan.Zero).ToUnixTimeMilliseconds();

                    // Recuperar del caché si existe y tiene la misma resolución
                    if (_memoryCache.TryGetValue(lineStartMs, out var cachedRow) &&
                        cachedRow.BinCount == MinutesPerLine * 60 * BinsPerSecond)
                    {
                        // The cached object itself is reused, so the cache and the list share its
                        // later updates. A row of a different line length has a different bin
                        // count (1800 for 15 minutes vs 3600 for 30, at 2 bins per second) and is
                        // replaced by an empty row.
                        Rows.Add(cachedRow);
                    }
                    else
                    {
                        Rows.Add(new HelicorderRow(lineStartMs, MinutesPerLine, BinsPerSecond));
                    }
                }
            }
            MarkChanged();
        }

        public void IngestSamples(long chunkStartMs, double sampleRate, int[] rawData)
        {
            if (rawData == null || rawData.Length == 0 || sampleRate <= 0) return;
            
            // The chunk end is its start plus its duration: 100 samples at 50 Hz end 2000 ms
            // later.
            long chunkEndMs = chunkStartMs + (long)Math.Round(rawData.Length / sampleRate * 1000.0);

            lock (_lock)
            {
                for (int i = 0; i < Rows.Count; i++)
                {
                    var row = Rows[i];
                    // Verificamos si el chunk toca esta fila
                    if (chunkEndMs >= row.StartEpochMs && chunkStartMs <= row.EndEpochMs)
                    {
                        // The overlap test is inclusive at both ends, so a chunk that touches a
                        // row boundary is offered to both rows; AddSamples then keeps only samples
                        // in [start, end).
                        row.AddSamples(chunkStartMs, sampleRate, rawData);
                    }
                }
            }
            // The version rises even when no row overlapped the chunk.
            MarkChanged();
        }

        public DateTime? GetTimeFromRowAndX(int rowIndex, double normalizedX)
        {
            lock (_lock)
            {
                if (rowIndex < 0 || rowIndex >= Rows.Count) return null;
                var row = Rows[rowIndex];
                
                double dur = row.EndEpochMs - row.StartEpochMs;
                // The position is clamped to 0..1; at x = 0.5 on a 30-minute row the offset is
                // 900,000 ms.
                long offset = (long)Math.Round(Math.Clamp(normalizedX, 0, 1) * dur);
                
                return DateTimeOffset.FromUnixTimeMilliseconds(row.StartEpochMs + offset).UtcDateTime;
            }
        }
        
        public (int Row, double NormalizedX)? GetRowAndNormalizedX(DateTime timeUtc)
        {
            lock (_lock)
            {
                // The same DateTimeOffset rule as in Realign applies to the kind of timeUtc.
                long t = new DateTimeOffset(timeUtc, TimeSpan.Zero).ToUnixTimeMilliseconds();
                for (int i = 0; i < Rows.Count; i++)
                {
                    var r = Rows[i];
                    // Ranges are half-open, so a time on a boundary belongs to the later row; a
                    // time outside the window returns null.
                    if (t >= r.StartEpochMs && t < r.EndEpochMs)
                    {
                        double nx = (double)(t - r.StartEpochMs) / (r.EndEpochMs - r.StartEpochMs);
                        return (i, nx);
                    }
                }
                return null;
            }
        }
    }
}
