/*
 * Stores a list of data-source profiles in a JSON file beside the application. LoadProfiles reads
 * that file; when the file is missing or unusable, it builds one profile from the caller's
 * settings. SaveProfiles makes exactly one profile active, changing the caller's objects in place,
 * then writes the list. ResetToDefaults deletes the file and saves a fixed default profile. I/O
 * and parse errors are caught inside these methods, so a failure shows up only as fallback data or
 * debug output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using static BelriFen.SettingForm;

namespace BelriFen.Model
{
    /// <summary>
    /// The property initializers are the defaults for a new profile and for any key missing from
    /// the file, because the deserializer sets only the properties it finds.
    /// </summary>
    public class DataSourceProfile
    {
        /// <summary>
        /// Each construction draws a fresh GUID in "N" form (32 hex digits, no hyphens). A stored
        /// profile with no Id therefore gets a different one on every load.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        
        public string Name { get; set; } = "Earthworm Wave Server";
        
        public string SourceType { get; set; } = "Earthworm Wave Server";
        
        public bool IsActive { get; set; } = false;

        // Connection Settings
        public string Host { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 16022;
        public int Timeout { get; set; } = 5000;
        public int DelayInterval { get; set; } = 1000;
        public string CommunicationId { get; set; } = "QUAVEVIO";

        // Output Settings
        public string RSAMDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "RSAM");
        public string SSAMDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "SSAM");
        public string SSAMBandFile { get; set; } = Path.Combine(AppContext.BaseDirectory, "DefaultSSAMBands.txt");
        
        // General
        public string RSAMPlot { get; set; } = "1 Hour";
        public string RecordDuration { get; set; } = "Monthly";
        public bool UseLocalTime { get; set; } = false;

        /// <summary>
        /// Copies all fifteen properties, Id included, so the copy counts as the same profile.
        /// Every property is a string or a value type, so editing the copy leaves the original
        /// unchanged. A new property needs its own line here, or clones revert it to its default.
        /// </summary>
        public DataSourceProfile Clone()
        {
            return new DataSourceProfile
            {
                Id = this.Id,
                Name = this.Name,
                SourceType = this.SourceType,
                IsActive = this.IsActive,
                Host = this.Host,
                Port = this.Port,
                Timeout = this.Timeout,
                DelayInterval = this.DelayInterval,
                CommunicationId = this.CommunicationId,
                RSAMDirectory = this.RSAMDirectory,
                SSAMDirectory = this.SSAMDirectory,
                SSAMBandFile = this.SSAMBandFile,
                RSAMPlot = this.RSAMPlot,
                RecordDuration = this.RecordDuration,
                UseLocalTime = this.UseLocalTime
            };
        }
    }

    public static class DataSourceStorage
    {
        /// <summary>
        /// Indented output keeps the file readable. Case-insensitive matching lets a hand-edited
        /// key such as "host" bind to Host.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true, PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Recomputed on every access from the application's base directory.
        /// </summary>
        public static string JsonFilePath => Path.Combine(AppContext.BaseDirectory, "DataSources.json");

        /// <summary>
        /// A missing file, a read or parse error, a "null" document or an empty array all lead to
        /// one profile built from fallbackSettings. Null setting sections fall back to the same
        /// defaults as the property initializers. The band file also replaces an empty string with
        /// defaultBandFile, while the other fields replace only null. The fallback is saved at
        /// once only when no file exists, so a file that failed to load is kept. Here only the
        /// "none active" case is repaired; several active profiles stay until the next SaveProfiles.
        /// </summary>
        public static List<DataSourceProfile> LoadProfiles(SettingParameters fallbackSettings, string defaultBandFile)
        {
            try
            {
                if (File.Exists(JsonFilePath))
                {
                    var json = File.ReadAllText(JsonFilePath);
                    // A file that holds a single object instead of an array throws here and ends
                    // up in the fallback below.
                    var profiles = JsonSerializer.Deserialize<List<DataSourceProfile>>(json, JsonOptions);
                    if (profiles != null && profiles.Count > 0)
                    {
                        // Ensure at least one active profile
                        if (!profiles.Any(p => p.IsActive)) profiles[0].IsActive = true;
                        return profiles;
                    }
                }
            }
            catch { /* ignore load errors and fall-through to default */ }

            // MIGRATION / FALLBACK:
            // Migrate from current settings to a single default profile
            var defaultProfile = new DataSourceProfile
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = "Default Earthworm",
                SourceType = "Earthworm Wave Server",
                IsActive = true,
                Host = fallbackSettings?.DataSource?.IPAddress ?? "127.0.0.1",
                Port = fallbackSettings?.DataSource?.Port ?? 16022,
                Timeout = fallbackSettings?.DataSource?.TCPTimeout ?? 5000,
                DelayInterval = fallbackSettings?.DataSource?.DelayInterval ?? 1000,
                CommunicationId = fallbackSettings?.DataSource?.ID ?? "QUAVEVIO",
                RSAMDirectory = fallbackSettings?.RSAM?.RSAMDirectory ?? Path.Combine(AppContext.BaseDirectory, "RSAM"),
                SSAMDirectory = fallbackSettings?.SSAM?.SSAMDirectory ?? Path.Combine(AppContext.BaseDirectory, "SSAM"),
                SSAMBandFile = !string.IsNullOrEmpty(fallbackSettings?.SSAM?.SSAMBandFile) ? fallbackSettings.SSAM.SSAMBandFile : defaultBandFile,
                RSAMPlot = fallbackSettings?.General?.RSAMPlot ?? "1 Hour",
                RecordDuration = fallbackSettings?.General?.RecordDuration ?? "Monthly",
                UseLocalTime = fallbackSettings?.General?.UseLocalTime ?? false
            };

            var list = new List<DataSourceProfile> { defaultProfile };
            if (!File.Exists(JsonFilePath)) SaveProfiles(list); // Save migration
            return list;
        }

        public static void SaveProfiles(List<DataSourceProfile> profiles)
        {
            try
            {
                // A null or empty list writes nothing, so any existing file stays as it was.
                if (profiles == null || profiles.Count == 0) return;

                // Enforce exactly one active profile
                if (!profiles.Any(p => p.IsActive))
                {
                    profiles[0].IsActive = true;
                }
                else
                {
                    // Keeps the earliest active profile and clears the flag on every later one.
                    // For example, active profiles at indexes 1 and 3 leave only index 1 active.
                    bool foundFirstActive = false;
                    foreach (var p in profiles)
                    {
                        if (p.IsActive)
                        {
                            if (!foundFirstActive) foundFirstActive = true;
                            else p.IsActive = false;
                        }
                    }
                }

                var json = JsonSerializer.Serialize(profiles, JsonOptions);
                // WriteAllText replaces the whole file. On failure the catch only writes to debug
                // output, so the caller cannot tell the save did not happen.
                File.WriteAllText(JsonFilePath, json);
            }
            catch (Exception ex)
            {
                // Handle save exception gracefully
                System.Diagnostics.Debug.WriteLine($"Failed to save data source profiles: {ex.Message}");
            }
        }

        public static List<DataSourceProfile> ResetToDefaults()
        {
            try
            {
                // The file is deleted first, so if SaveProfiles then fails quietly, no file
                // remains. The next LoadProfiles then takes its fallback path and writes a new
                // file.
                if (File.Exists(JsonFilePath))
                {
                    File.Delete(JsonFilePath);
                }

                // These fixed values match the property initializers and ignore any current
                // settings, unlike the fallback in LoadProfiles.
                var defaultProfile = new DataSourceProfile
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Name = "Default Earthworm",
                    SourceType = "Earthworm Wave Server",
                    IsActive = true,
                    Host = "127.0.0.1",
                    Port = 16022,
                    Timeout = 5000,
                    DelayInterval = 1000,
                    CommunicationId = "QUAVEVIO",
                    RSAMDirectory = Path.Combine(AppContext.BaseDirectory, "RSAM"),
                    SSAMDirectory = Path.Combine(AppContext.BaseDirectory, "SSAM"),
                    SSAMBandFile = Path.Combine(AppContext.BaseDirectory, "DefaultSSAMBands.txt"),
                    RSAMPlot = "1 Hour",
                    RecordDuration = "Monthly",
                    UseLocalTime = false
                };

                var list = new List<DataSourceProfile> { defaultProfile };
                SaveProfiles(list);
                return list;
            }
            catch (Exception ex)
            {
                // Handle reset failure
                System.Diagnostics.Debug.WriteLine($"Failed to reset data source profiles: {ex.Message}");
                // Reached when deleting the file throws. Callers then get an empty list with no
                // active profile.
                return new List<DataSourceProfile>();
            }
        }
    }
}
