/*
 * Keeps a fixed-size ring of (time, value) samples for one station channel. Times are stored as
 * OLE Automation dates, meaning days counted so that 25569 is the Unix epoch, and values as
 * doubles, with NaN marking a gap. Storage is a memory-mapped temp file reached through raw
 * pointers, with the time block first and the data block after it. Managed arrays of the same
 * capacity replace it if the mapping cannot be built. AddSamples converts epoch seconds to these
 * days and appends, overwriting the oldest slot when full. ExtractWindowData copies a time window
 * out for display, and ExtractTrace2Pack packs a range into an Earthworm TRACE2 packet. Reads and
 * writes of the ring take lockObj.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace BelriFen.Model
{
    /// <summary>
    /// Low-latency circular buffer for realtime seismic waveform.
    /// Uses unsafe memory-mapped file pointers for raw, zero-GC, highly performant read/write access.
    /// </summary>
    public class WaveformStationBuffer : IDisposable
    {
        /// <summary>
        /// Slots per array: maxSeconds * maxSampleRate, but never below 1000. With the defaults
        /// that is 600 * 500 = 300000.
        /// </summary>
        private readonly int capacity;
        /// <summary>
        /// Slot of the oldest sample. The newest is at (head + count - 1) % capacity.
        /// </summary>
        private int head = 0;
        private int count = 0;
        
        private MemoryMappedFile mmf;
        private MemoryMappedViewAccessor accessor;
        /// <summary>
        /// Unique per instance, so two buffers for the same station and channel never share a file.
        /// </summary>
        private string mmfFilePath;
        /// <summary>
        /// Chooses between pointer storage (true) and the fallback arrays (false).
        /// </summary>
        private bool isMmf = false;
        private bool disposed = false;

        private readonly object lockObj = new object();

        // MMF Memory Pointers
        private unsafe byte* basePtr = null;
        /// <summary>
        /// The time block fills the first capacity doubles of the mapping, and the data block fills
        /// the next capacity doubles.
        /// </summary>
        private unsafe double* timeBufferPtr = null;
        private unsafe double* dataBufferPtr = null;

        // Fallback arrays
        private double[] fallbackTimeBuffer;
        private double[] fallbackDataBuffer;

        public EarthwormSCNL SCNL { get; }
        /// <summary>
        /// Defaults to 100 and is replaced by each AddSamples call that passes a positive rate.
        /// </summary>
        public double SampleRate { get; set; } = 100.0;
        /// <summary>
        /// Unix seconds of the newest real sample; 0 means no samples yet, which turns off gap and
        /// overlap checks.
        /// </summary>
        public double LastSampleEpoch { get; set; }

        /// <summary>
        /// Converts the oldest stored time from days back to Unix seconds: (OA - 25569) * 86400.
        /// Returns 0 when empty or disposed.
        /// </summary>
        public double FirstSampleEpoch
        {
            get
            {
                lock (lockObj)
                {
                    if (disposed || count == 0) return 0.0;
                    return (GetTime(head % capacity) - UnixEpochOADate) * SecondsPerDay;
                }
            }
        }

        public int SampleCount
        {
            get
            {
                lock (lockObj) { return disposed ? 0 : count; }
            }
        }

        /// <summary>
        /// True when the query range overlaps the stored span at all. For example, with data from
        /// 100 to 700, the query 650 to 900 gives true.
        /// </summary>
        public bool HasDataInRange(double startEpoch, double endEpoch)
        {
            lock (lockObj)
            {
                if (disposed || count == 0 || endEpoch <= startEpoch) return false;
                double first = (GetTime(head % capacity) - UnixEpochOADate) * SecondsPerDay;
                double last = LastSampleEpoch;
                return (endEpoch >= first && startEpoch <= last);
            }
        }

        /// <summary>
        /// For example, data starting at 100.5 still covers a query starting at 100, because 100.5
        /// &lt;= 100 + 1.
        /// </summary>
        public bool HasDataFullyInRange(double startEpoch, double endEpoch)
        {
            lock (lockObj)
            {
                if (disposed || count == 0 || endEpoch <= startEpoch) return false;
                double first = (GetTime(head % capacity) - UnixEpochOADate) * SecondsPerDay;
                double last = LastSampleEpoch;
                // allow 1 second tolerance at the ends
                return (first <= startEpoch + 1.0) && (last >= endEpoch - 1.0);
            }
        }

        private const double UnixEpochOADate = 25569.0;
        private const double SecondsPerDay = 86400.0;

        /// <summary>
        /// One folder shared by every instance; each buffer writes its own .dat file there.
        /// </summary>
        private static readonly string MmfCacheDir = Path.Combine(Path.GetTempPath(), "QUAVEVIOQuake_MMF");

        /// <summary>
        /// Runs once, before the type is first used. It deletes every .dat file already in the
        /// folder, or creates the folder, and ignores all errors.
        /// </summary>
        static WaveformStationBuffer()
        {
            try
            {
                // Clean up any MMF temp files left by a previous crashed session
                if (Directory.Exists(MmfCacheDir))
                {
                    foreach (var f in Directory.GetFiles(MmfCacheDir, "*.dat"))
                    {
                        try { File.Delete(f); } catch { }
                    }
                }
                else
                {
                    Directory.CreateDirectory(MmfCacheDir);
                }
            }
            catch { }
        }

        /// <summary>
        /// Sizes the file at capacity * 16 bytes, one double each for time and value. With 300000
        /// slots that is 4,800,000 bytes. FileOptions.DeleteOnClose removes the file once its last
        /// handle closes. Any failure along the way leaves the buffer running on managed arrays.
        /// </summary>
        public unsafe WaveformStationBuffer(EarthwormSCNL scnl, int maxSeconds = 600, int maxSampleRate = 500)
        {
            SCNL = scnl;
            capacity = Math.Max(1000, maxSeconds * maxSampleRate);

            FileStream fs = null;
            try
            {
                if (!Directory.Exists(MmfCacheDir)) Directory.CreateDirectory(MmfCacheDir);
                // Characters that are invalid in file names are dropped from the station and
                // channel names.
                string safeStn = string.Concat(scnl.StationName.Split(Path.GetInvalidFileNameChars()));
                string safeChan = string.Concat(scnl.ChannelCode.Split(Path.GetInvalidFileNameChars()));
                mmfFilePath = Path.Combine(MmfCacheDir, $"buf_{safeStn}_{safeChan}_{Guid.NewGuid():N}.dat");
                
                long fileSize = capacity * 8L * 2;
                fs = new FileStream(mmfFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete,
                    4096, FileOptions.DeleteOnClose);
                fs.SetLength(fileSize);
                // Passing false for leaveOpen makes the map own the file stream and close it when
                // the map is disposed.
                mmf = MemoryMappedFile.CreateFromFile(fs, null, fileSize, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false);
                accessor = mmf.CreateViewAccessor(0, fileSize, MemoryMappedFileAccess.ReadWrite);
                
                accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref basePtr);
                timeBufferPtr = (double*)basePtr;
                // The data block begins capacity * 8 bytes after the start of the mapping.
                dataBufferPtr = (double*)((nint)basePtr + capacity * 8L);
                
                isMmf = true;
            }
            catch
            {
                // Undoes whatever part of the mapping was built before the failure. The buffer
                // then runs on managed arrays with the same capacity. The file stream is closed
                // here when no map was made to own it.
                if (mmf == null) fs?.Dispose();
                CleanupMmf();
                isMmf = false;
                fallbackTimeBuffer = new double[capacity];
                fallbackDataBuffer = new double[capacity];
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private unsafe double GetTime(int idx)
        {
            if (!isMmf || timeBufferPtr == null)
                return fallbackTimeBuffer[idx];
            return timeBufferPtr[idx];
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private unsafe double GetData(int idx)
        {
            if (!isMmf || dataBufferPtr == null)
                return fallbackDataBuffer[idx];
            return dataBufferPtr[idx];
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private unsafe void SetValues(int idx, double timeOA, double val)
        {
            if (isMmf && timeBufferPtr != null && dataBufferPtr != null)
            {
                timeBufferPtr[idx] = timeOA;
                dataBufferPtr[idx] = val;
            }
            else if (fallbackTimeBuffer != null && fallbackDataBuffer != null)
            {
                fallbackTimeBuffer[idx] = timeOA;
                fallbackDataBuffer[idx] = val;
            }
        }

        /// <summary>
        /// Sample i is stamped startEpoch + i / rate. If the block starts more than 2.5 sample
        /// periods after the last sample, one NaN marker is stored first at last + dt. For example,
        /// at 100 Hz (dt 0.01) with the last sample at 1000.00, a block starting at 1000.05 is 0.05
        /// &gt; 0.025 late, so NaN goes in at 1000.01. Null or empty input is ignored.
        /// </summary>
        public void AddSamples(double startEpoch, double sampleRate, int[] rawData)
        {
            if (rawData == null || rawData.Length == 0) return;

            lock (lockObj)
            {
                if (disposed) return;

                // A non-positive rate keeps the previous rate for spacing.
                if (sampleRate > 0) SampleRate = sampleRate;
                double dt = 1.0 / SampleRate;

                if (LastSampleEpoch > 0 && (startEpoch - LastSampleEpoch) > (2.5 * dt))
                {
                    double gapEpoch = LastSampleEpoch + dt;
                    double gapOA = UnixEpochOADate + gapEpoch / SecondsPerDay;
                    EnqueueInternal(gapOA, double.NaN);
                }

                for (int i = 0; i < rawData.Length; i++)
                {
                    double ep = startEpoch + i * dt;
                    // Samples at or before the newest stored time, within 1e-6 s, are skipped, so
                    // overlapping blocks that are sent again are not duplicated.
                    if (LastSampleEpoch > 0 && ep <= LastSampleEpoch + 1e-6)
                        continue;

                    double oa = UnixEpochOADate + ep / SecondsPerDay;
                    EnqueueInternal(oa, rawData[i]);
                    LastSampleEpoch = ep;
                }
            }
        }

        /// <summary>
        /// Adds samples. Legacy overload; the local-time flag is ignored and samples are stored as UTC.
        /// </summary>
        public void AddSamples(double startEpoch, double sampleRate, int[] rawData, bool useLocalTime)
        {
            AddSamples(startEpoch, sampleRate, rawData);
        }

        /// <summary>
        /// When the ring is full, the new sample overwrites the oldest and head moves on. For
        /// example, with capacity 1000, head 0 and count 1000, the write goes to slot 0 and head
        /// becomes 1.
        /// </summary>
        private void EnqueueInternal(double timeOA, double val)
        {
            int tail = (head + count) % capacity;
            SetValues(tail, timeOA, val);

            if (count < capacity)
            {
                count++;
            }
            else
            {
                head = (head + 1) % capacity;
            }
        }

        /// <summary>
        /// Extracts a window of time data, applies optional mean removal, and normalizes.
        /// Reads from raw memory mapped file pointers with zero allocations.
        /// </summary>
        public unsafe int ExtractWindowData(double minTimeUTC, double maxTimeUTC, double tzOffsetDays, double[] outTimes, double[] outData, bool removeBias, double scaleFactor, out double minVal, out double maxVal)
        {
            minVal = 0;
            maxVal = 0;
            // A non-positive scale is treated as 1, so the data is never divided by zero or
            // flipped in sign.
            if (scaleFactor <= 0) scaleFactor = 1.0;

            lock (lockObj)
            {
                if (disposed || count == 0) return 0;

                int lastIdx = (head + count - 1) % capacity;
                // Quick exit when every stored sample is older than the window.
                if (GetTime(lastIdx) < minTimeUTC)
                    return 0;

                int maxPoints = Math.Min(outTimes.Length, outData.Length);
                int endIdx = -1;
                // Walks backward from the newest sample to the last one at or before maxTimeUTC.
                // If newer samples exist, the next sample is included so that the plot reaches the
                // window edge.
                for (int i = count - 1; i >= 0; i--)
                {
                    int idx = (head + i) % capacity;
                    if (GetTime(idx) <= maxTimeUTC)
                    {
                        if (i < count - 1) // We found a time <= maxTimeUTC. 
                        {
                            // Include all points up to and including this one.
                            // This ensures we cover the entire zoom range even if data ends before it.
                            endIdx = i + 1;
                        }
                        else
                        {
                            endIdx = i;
                        }
                        break;
                    }
                }

                if (endIdx < 0)
                    return 0;

                // Walks toward older samples and includes one sample before minTimeUTC if there is
                // one. It stops once maxPoints are collected, so a tight limit keeps the newest
                // points. For example, with maxPoints 5 and endIdx 100, it stops at startIdx 96.
                int startIdx = endIdx;
                while (startIdx > 0)
                {
                    int idx = (head + startIdx - 1) % capacity;
                    double t = GetTime(idx);

                    if (t < minTimeUTC)
                    {
                        startIdx--;
                        break;
                    }

                    startIdx--;
                    if (endIdx - startIdx + 1 >= maxPoints)
                        break;
                }

                int pointsCollected = endIdx - startIdx + 1;
                if (pointsCollected < 2)
                    return 0;

                // The first pass copies times and raw values and sums the non-NaN values for the
                // mean.
                double sum = 0.0;
                int validCount = 0;

                for (int i = 0; i < pointsCollected; i++)
                {
                    int idx = (head + startIdx + i) % capacity;
                    double t = GetTime(idx);
                    double vRaw = GetData(idx);

                    double localT = t + tzOffsetDays;

                    outTimes[i] = localT;
                    outData[i] = vRaw;

                    if (!double.IsNaN(vRaw))
                    {
                        sum += vRaw;
                        validCount++;
                    }
                }

                // The second pass subtracts the mean when asked, divides by the scale and tracks
                // the range, leaving NaN gaps as they are. For example, 10, 20, NaN, 30 with bias
                // removal and scale 2 become -5, 0, NaN, 5, with min -5 and max 5.
                if (validCount > 0)
                {
                    double mean = removeBias ? (sum / validCount) : 0.0;

                    double currentMin = double.PositiveInfinity;
                    double currentMax = double.NegativeInfinity;
                    for (int i = 0; i < pointsCollected; i++)
                    {
                        double rawVal = outData[i];
                        if (!double.IsNaN(rawVal))
                        {
                            if (removeBias) rawVal -= mean;
                            rawVal /= scaleFactor;
                            outData[i] = rawVal;

                            if (rawVal < currentMin) currentMin = rawVal;
                            if (rawVal > currentMax) currentMax = rawVal;
                        }
                    }

                    if (currentMin != double.PositiveInfinity && currentMax != double.NegativeInfinity)
                    {
                        minVal = currentMin;
                        maxVal = currentMax;
                    }
                }

                return pointsCollected;
            }
        }

        /// <summary>
        /// Extracts raw waveform data in [startEpoch, endEpoch] and packages it into a standard EarthwormTrace.Trace2Pack.
        /// </summary>
        public EarthwormTrace.Trace2Pack ExtractTrace2Pack(double startEpoch, double endEpoch)
        {
            if (endEpoch <= startEpoch)
                return null;

            double startOA = UnixEpochOADate + startEpoch / SecondsPerDay;
            double endOA = UnixEpochOADate + endEpoch / SecondsPerDay;

            lock (lockObj)
            {
                if (disposed || count == 0)
                    return null;

                int lastIdx = (head + count - 1) % capacity;
                if (GetTime(lastIdx) < startOA)
                    return null;

                int firstIdx = head % capacity;
                if (GetTime(firstIdx) > endOA)
                    return null;

                int endIdx = -1;
                for (int i = count - 1; i >= 0; i--)
                {
                    int idx = (head + i) % capacity;
                    if (GetTime(idx) <= endOA)
                    {
                        endIdx = i;
                        break;
                    }
                }

                if (endIdx < 0)
                    return null;

                int startIdx = endIdx;
                for (; startIdx > 0; startIdx--)
                {
                    int idx = (head + startIdx - 1) % capacity;
                    if (GetTime(idx) < startOA)
                        break;
                }

                int pointsCount = endIdx - startIdx + 1;
                if (pointsCount <= 0)
                    return null;

                // Each sample goes to its slot on the sample grid from the first stored time, so
                // the packet keeps uniform spacing across a gap.
                double dtDays = 1.0 / (SampleRate > 0 ? SampleRate : 100.0) / SecondsPerDay;
                double firstOA = GetTime((head + startIdx) % capacity);
                var data = new int[(int)Math.Round((GetTime((head + endIdx) % capacity) - firstOA) / dtDays) + 1];
                int foundValid = 0;

                for (int i = 0; i < pointsCount; i++)
                {
                    int idx = (head + startIdx + i) % capacity;
                    double val = GetData(idx);
                    // Math.Min keeps a rounding overshoot on the last sample inside the array.
                    int slot = Math.Min(data.Length - 1, (int)Math.Round((GetTime(idx) - firstOA) / dtDays));
                    if (!double.IsNaN(val))
                    {
                        data[slot] = (int)Math.Round(val);
                        foundValid++;
                    }
                    else
                    {
                        // Gap markers, like the missing samples after them, become 0 in the packet
                        // and still count toward nsamp.
                        data[slot] = 0;
                    }
                }

                if (foundValid == 0) return null;

                int firstAbsoluteIdx = (head + startIdx) % capacity;
                int lastAbsoluteIdx = (head + endIdx) % capacity;
                double firstEpoch = (GetTime(firstAbsoluteIdx) - UnixEpochOADate) * SecondsPerDay;
                double lastEpoch = (GetTime(lastAbsoluteIdx) - UnixEpochOADate) * SecondsPerDay;

                // nsamp is the slot count, including zero-filled gaps, not the number of stored
                // samples. The name fields are padded with NUL to their field lengths, and a blank
                // location is written as "--".
                var header = new EarthwormTrace.TRACE2_HEADER
                {
                    pinno = 0,
                    nsamp = data.Length,
                    starttime = firstEpoch,
                    endtime = lastEpoch,
                    samprate = SampleRate > 0 ? SampleRate : 100.0,
                    sta = System.Text.Encoding.ASCII.GetBytes((SCNL.StationName ?? "").PadRight(EarthwormTrace.TRACE2_STA_LEN, '\0')),
                    net = System.Text.Encoding.ASCII.GetBytes((SCNL.NetworkCode ?? "").PadRight(EarthwormTrace.TRACE2_NET_LEN, '\0')),
                    chan = System.Text.Encoding.ASCII.GetBytes((SCNL.ChannelCode ?? "").PadRight(EarthwormTrace.TRACE2_CHAN_LEN, '\0')),
                    loc = System.Text.Encoding.ASCII.GetBytes((string.IsNullOrWhiteSpace(SCNL.LocationCode) ? "--" : SCNL.LocationCode).PadRight(EarthwormTrace.TRACE2_LOC_LEN, '\0')),
                    version = new byte[] { (byte)'2', (byte)'0' }, // "20"
                    datatype = new byte[] { (byte)'i', (byte)'4', (byte)'\0' },
                    quality = new byte[2],
                    pad = new byte[2]
                };

                return new EarthwormTrace.Trace2Pack
                {
                    header = header,
                    data = data
                };
            }
        }

        /// <summary>
        /// Only resets the indexes and LastSampleEpoch. The old slot contents stay in storage but
        /// can no longer be reached, and SampleRate keeps its value.
        /// </summary>
        public void Clear()
        {
            lock (lockObj)
            {
                head = 0;
                count = 0;
                LastSampleEpoch = 0;
            }
        }

        /// <summary>
        /// Safe to call more than once. Afterwards every reader sees the disposed flag and returns
        /// empty results.
        /// </summary>
        public void Dispose()
        {
            lock (lockObj)
            {
                if (disposed) return;
                disposed = true;

                CleanupMmf();
                fallbackTimeBuffer = null;
                fallbackDataBuffer = null;
            }
        }

        /// <summary>
        /// The pointer must be released before the accessor is disposed. Disposing the map closes
        /// the DeleteOnClose stream, and the explicit delete removes any file still present. It
        /// also runs from the constructor's catch on a partly built mapping, and ignores all
        /// errors.
        /// </summary>
        private unsafe void CleanupMmf()
        {
            try
            {
                if (basePtr != null && accessor != null)
                {
                    accessor.SafeMemoryMappedViewHandle.ReleasePointer();
                    basePtr = null;
                    timeBufferPtr = null;
                    dataBufferPtr = null;
                }
                accessor?.Dispose();
                accessor = null;
                mmf?.Dispose();
                mmf = null;

                if (!string.IsNullOrEmpty(mmfFilePath) && File.Exists(mmfFilePath))
                {
                    try { File.Delete(mmfFilePath); } catch { }
                }
            }
            catch { }
        }
    }
}
