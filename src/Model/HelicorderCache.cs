/*
 * Stores helicorder rows in binary files under a Cache/Helicorder folder next to the executable,
 * with one file per channel, UTC day and line length. Save groups a snapshot of the model's rows
 * by day, merges each group with rows already on disk and rewrites the day file. Load reads every
 * day file the current window spans, passes each row to the model's memory cache, and copies its
 * filled bins into the matching displayed row. One static lock keeps Load, Save and ClearAll in
 * this process from overlapping, and I/O failures are swallowed.
 */
using System;
using System.IO;
using System.Linq;

namespace BelriFen.Model
{
    public static class HelicorderCache
    {
        private static readonly string CacheDir;
        private static readonly object _fileLock = new object();
        
        /// <summary>
        /// Written as the first Int32 of each file; a file whose first value differs is skipped by
        /// Load and treated as holding no rows by Save, which then overwrites it.
        /// </summary>
        private const int CacheVersion = 2; 

        static HelicorderCache()
        {
            CacheDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cache", "Helicorder");
            try { if (!Directory.Exists(CacheDir)) Directory.CreateDirectory(CacheDir); } catch { }
        }

        private static string GetFilePath(EarthwormSCNL scnl, DateTime date, int minutesPerLine)
        {
            // A blank location code becomes "--", so a blank code and "--" name the same file.
            string loc = string.IsNullOrWhiteSpace(scnl.LocationCode) ? "--" : scnl.LocationCode;
            // The line length is part of the name because rows of different lengths have different
            // bin counts and start times, so 15-, 30- and 60-minute views keep separate files.
            string fileName = $"{scnl.StationName}_{scnl.ChannelCode}_{scnl.NetworkCode}_{loc}_{date:yyyyMMdd}_{minutesPerLine}m.hcache";
            return Path.Combine(CacheDir, fileName);
        }

        public static void Load(HelicorderModel model)
        {
            var rows = model.GetRowsSnapshot();
            if (rows.Count == 0) return;

            var startDate = rows[0].StartTimeUtc.Date;
            var endDate = rows[rows.Count - 1].StartTimeUtc.Date;

            lock (_fileLock)
            {
                // Walks each UTC calendar day from the first row's day to the last row's day,
                // inclusive; a 12-hour window that crosses midnight reads two files.
                for (var d = startDate; d <= endDate; d = d.AddDays(1))
                {
                    string path = GetFilePath(model.SCNL, d, model.MinutesPerLine);
                    if (!File.Exists(path)) continue;

                    try
                    {
                        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                        using (var br = new BinaryReader(fs))
                        {
                            if (br.ReadInt32() != CacheVersion) continue;

                            int count = br.ReadInt32();
                            for (int i = 0; i < count; i++)
                            {
                                var loadedRow = HelicorderRow.ReadFromStream(br);
                                
                                // Rows have variable length, so after one unreadable row the rest
                                // of the file can't be located and the loop stops; rows already
                                // read stay applied.
                                if (loadedRow == null) break; 

                                // Goes to the model's memory cache so Realign can reuse it later,
                                // even when it lies outside the current window; CacheRow drops
                                // rows with no filled bin.
                                model.CacheRow(loadedRow);

                                // SI LA ROW YA SE ESTÁ MOSTRANDO, INYECTARLE LOS DATOS
                                var activeRow = rows.FirstOrDefault(r => r.StartEpochMs == loadedRow.StartEpochMs);
                                // rows is a copy of the list but holds the same row objects, so
                                // writes here land in the rows the model displays. Each bin filled
                                // in the file replaces the live min and max outright; bins that
                                // are empty in the file keep whatever live data they have.
                                if (activeRow != null)
                                {
                                    // Rellenamos los huecos que falten
                                    int len = Math.Min(activeRow.BinCount, loadedRow.BinCount);
                                    for (int b = 0; b < len; b++)
                                    {
                                        if (loadedRow.HasData[b])
                                        {
                                            activeRow.HasData[b] = true;
                                            activeRow.MinValues[b] = loadedRow.MinValues[b];
                                            activeRow.MaxValues[b] = loadedRow.MaxValues[b];
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            // Bumped after the lock is released, even when no file existed, so anything polling
            // Version redraws.
            model.MarkChanged(); // Refrescamos la UI
        }

        public static void Save(HelicorderModel model)
        {
            var rows = model.GetRowsSnapshot();
            if (rows.Count == 0) return;

            var daysGroup = rows.GroupBy(r => r.StartTimeUtc.Date);

            lock (_fileLock)
            {
                foreach (var group in daysGroup)
                {
                    string path = GetFilePath(model.SCNL, group.Key, model.MinutesPerLine);
                    try
                    {
                        // Create truncates, so the rows of that day already in the file and not in
                        // this snapshot (those that left the window) are read first and written back.
                        var rowsOfDay = group.ToList();
                        try
                        {
                            if (File.Exists(path))
                            {
                                using (var br = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)))
                                {
                                    // A version mismatch yields zero stored rows, so the old
                                    // file's contents are dropped on rewrite.
                                    int storedCount = br.ReadInt32() == CacheVersion ? br.ReadInt32() : 0;
                                    for (int i = 0; i < storedCount; i++)
                                    {
                                        var storedRow = HelicorderRow.ReadFromStream(br);
                                        if (storedRow == null) break;
                                        if (!rowsOfDay.Any(r => r.StartEpochMs == storedRow.StartEpochMs)) rowsOfDay.Add(storedRow);
                                    }
                                }
                            }
                        }
                        catch { }

                        // If reading the old file failed, only the snapshot's rows for that day
                        // are written. Every snapshot row is written, including rows with no data.
                        using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                        using (var bw = new BinaryWriter(fs))
                        {
                            // Layout is version, row count, then each row as WriteToStream lays it
                            // out; Load and the merge above read it back in this order.
                            bw.Write(CacheVersion);
                            bw.Write(rowsOfDay.Count);
                            foreach (var row in rowsOfDay)
                            {
                                row.WriteToStream(bw);
                            }
                        }
                    }
                    catch { }
                }
            }
        }

        public static int ClearAll()
        {
            int deletedCount = 0;
            lock (_fileLock)
            {
                try
                {
                    if (!Directory.Exists(CacheDir)) return 0;
                    // Only *.hcache files are removed; the folder stays, and model memory caches
                    // are untouched, which is what ClearMemoryCache is for.
                    var files = Directory.GetFiles(CacheDir, "*.hcache");
                    foreach (var file in files)
                    {
                        try
                        {
                            File.Delete(file);
                            // Counted only after a successful delete, so a file that can't be
                            // removed is skipped without counting.
                            deletedCount++;
                        }
                        catch { }
                    }
                }
                catch { }
            }
            return deletedCount;
        }
    }
}
