/*
 * Holds one decoded miniSEED record's station identity, timing and integer samples, and converts
 * it to Earthworm forms. ToSCNL and ToTrace2Pack convert a single record. CombineToTrace2Pack
 * merges several records of one channel into a single trace limited to a time window, dropping
 * samples that overlapping records repeat. Times are epoch seconds held as doubles, and blank
 * location codes become "--" in every output.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelriFen.Model
{
    public class MiniSeedRecord
    {
        public string Station { get; set; } = "";
        public string Channel { get; set; } = "";
        public string Network { get; set; } = "";
        /// <summary>
        /// Blank or whitespace locations are mapped to "--" again during conversion, so callers may
        /// set either.
        /// </summary>
        public string Location { get; set; } = "--";
        public DateTime StartTime { get; set; }
        public double StartTimeEpoch { get; set; }
        public double EndTimeEpoch { get; set; }
        public double SampleRate { get; set; }
        public int SampleCount { get; set; }
        public int[] Samples { get; set; } = Array.Empty<int>();

        public EarthwormSCNL ToSCNL()
        {
            return new EarthwormSCNL
            {
                StationName = Station,
                ChannelCode = Channel,
                NetworkCode = Network,
                LocationCode = string.IsNullOrWhiteSpace(Location) ? "--" : Location
            };
        }

        public EarthwormTrace.Trace2Pack ToTrace2Pack()
        {
            // Station, network, channel and location become NUL-padded ASCII byte arrays sized by
            // the Earthworm field lengths. The header's sample count comes from the array length,
            // not from SampleCount.
            var h = new EarthwormTrace.TRACE2_HEADER
            {
                pinno = 0,
                nsamp = Samples.Length,
                starttime = StartTimeEpoch,
                endtime = EndTimeEpoch,
                samprate = SampleRate,
                sta = System.Text.Encoding.ASCII.GetBytes((Station ?? "").PadRight(EarthwormTrace.TRACE2_STA_LEN, '\0')),
                net = System.Text.Encoding.ASCII.GetBytes((Network ?? "").PadRight(EarthwormTrace.TRACE2_NET_LEN, '\0')),
                chan = System.Text.Encoding.ASCII.GetBytes((Channel ?? "").PadRight(EarthwormTrace.TRACE2_CHAN_LEN, '\0')),
                loc = System.Text.Encoding.ASCII.GetBytes((string.IsNullOrWhiteSpace(Location) ? "--" : Location).PadRight(EarthwormTrace.TRACE2_LOC_LEN, '\0')),
                version = new byte[] { EarthwormTrace.TRACE2_VERSION0, EarthwormTrace.TRACE2_VERSION1 },
                datatype = new byte[] { 105, 52, 0 },
                quality = new byte[2],
                pad = new byte[2]
            };
            return new EarthwormTrace.Trace2Pack { header = h, data = Samples };
        }

        public static EarthwormTrace.Trace2Pack? CombineToTrace2Pack(
            IEnumerable<MiniSeedRecord> records, EarthwormSCNL scnl, double startEpoch, double endEpoch)
        {
            if (records == null) 
                return null;
                
            // Null records, and records whose samples are null or empty, are dropped before
            // sorting.
            var list = records.Where(r => r != null && r.Samples?.Length > 0).ToList();
            if (list.Count == 0) return null;

            // Sorting by start time lets the duplicate check below compare each sample only with
            // the last one kept.
            list.Sort((a, b) => a.StartTimeEpoch.CompareTo(b.StartTimeEpoch));
            
            // The header rate is the first record's rate, or 100 Hz when that rate is zero or
            // negative; each record below still times its own samples with its own rate.
            double sr = list[0].SampleRate > 0 ? list[0].SampleRate : 100.0;
            var all = new List<int>();
            
            double actualStart = -1;
            double actualEnd = -1;
            double lastAddedEpoch = double.NegativeInfinity;

            foreach (var r in list)
            {
                double rSr = r.SampleRate > 0 ? r.SampleRate : sr;
                double dt = 1.0 / rSr;
                
                for (int i = 0; i < r.Samples.Length; i++)
                {
                    double currentEpoch = r.StartTimeEpoch + (i * dt);
                    
                    // Allows half a sample period on each side: at 100 Hz (dt = 0.01 s), a window
                    // of 100.0 to 101.0 accepts sample times from 99.995 to 101.005.
                    if (currentEpoch >= startEpoch - (0.5 * dt) && currentEpoch <= endEpoch + (0.5 * dt))
                    {
                        // Ignorar puntos que aterrizan en la misma posición temporal 
                        // que el anterior por redondeo
                        if (currentEpoch <= lastAddedEpoch + (0.25 * dt)) 
                            continue;

                        // Overlap example: if one record's last kept sample is at 100.99 s and the
                        // next record, at 100 Hz, starts at 100.50 s, each of its samples up to
                        // 100.9925 s is skipped, so a shared stretch appears once.
                        if (actualStart < 0) actualStart = currentEpoch;
                        actualEnd = currentEpoch;
                        lastAddedEpoch = currentEpoch;
                        
                        // Gaps between records are not padded; samples are appended back to back,
                        // so the header's start, end and rate don't show where a gap was.
                        all.Add(r.Samples[i]);
                    }
                }
            }

            // No sample fell inside the window, so no trace is produced.
            if (all.Count == 0) return null;

            // Identity comes from the scnl argument rather than from the records, and start and
            // end are the first and last kept sample times rather than the requested window.
            var h = new EarthwormTrace.TRACE2_HEADER
            {
                pinno = 0,
                nsamp = all.Count,
                starttime = actualStart >= 0 ? actualStart : startEpoch,
                endtime = actualEnd >= 0 ? actualEnd : endEpoch,
                samprate = sr,
                sta = System.Text.Encoding.ASCII.GetBytes((scnl.StationName ?? "").PadRight(EarthwormTrace.TRACE2_STA_LEN, '\0')),
                net = System.Text.Encoding.ASCII.GetBytes((scnl.NetworkCode ?? "").PadRight(EarthwormTrace.TRACE2_NET_LEN, '\0')),
                chan = System.Text.Encoding.ASCII.GetBytes((scnl.ChannelCode ?? "").PadRight(EarthwormTrace.TRACE2_CHAN_LEN, '\0')),
                loc = System.Text.Encoding.ASCII.GetBytes((string.IsNullOrWhiteSpace(scnl.LocationCode) ? "--" : scnl.LocationCode).PadRight(EarthwormTrace.TRACE2_LOC_LEN, '\0')),
                version = new byte[] { EarthwormTrace.TRACE2_VERSION0, EarthwormTrace.TRACE2_VERSION1 },
                datatype = new byte[] { 105, 52, 0 },
                quality = new byte[2],
                pad = new byte[2]
            };
            
            return new EarthwormTrace.Trace2Pack { header = h, data = all.ToArray() };
        }
    }
}
