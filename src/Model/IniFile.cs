/*
 * Loads an INI-style text file into memory on construction and writes the whole content back when
 * SaveIniFile is called. Sections and keys are matched ignoring case, and keys that appear before
 * any section header go into a section named by the empty string. Typed readers parse the stored
 * strings with the invariant culture and fall back to the given default. Writers only change the
 * in-memory dictionary until the next save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BelriFen.Model
{
    /// <summary>Clase para manejar archivos INI</summary>
    public class IniFile
    {
        public readonly string _filePath;
        /// <summary>
        /// Maps section names to key/value maps; both levels ignore case, so [Main] and [MAIN]
        /// merge.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> _iniData;

        public IniFile(string filePath)
        {
            _filePath = filePath;
            _iniData = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            LoadIniFile();
        }

        private void LoadIniFile()
        {
            // A missing file leaves the data empty, and the first save creates it.
            if (!File.Exists(_filePath))
                return;

            string[] lines = File.ReadAllLines(_filePath, Encoding.UTF8);
            string currentSection = string.Empty;

            foreach (string line in lines)
            {
                string trimmedLine = line.Trim();

                // Only lines that start with ; are comments; a ; later in a line stays part of the
                // value.
                if (string.IsNullOrEmpty(trimmedLine) || trimmedLine.StartsWith(";"))
                    continue;

                // Verificar si es una sección
                if (trimmedLine.StartsWith("[") && trimmedLine.EndsWith("]"))
                {
                    // The name between the brackets is not trimmed, so [ A ] becomes section " A
                    // ".
                    currentSection = trimmedLine.Substring(1, trimmedLine.Length - 2);
                    if (!_iniData.ContainsKey(currentSection))
                        _iniData[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    continue;
                }

                // Es una clave=valor
                int equalIndex = trimmedLine.IndexOf('=');
                // Lines with no = or with = at index 0 (an empty key) are dropped. The split is at
                // the first =, so values may contain =, and a repeated key keeps its last value.
                if (equalIndex > 0)
                {
                    string key = trimmedLine.Substring(0, equalIndex).Trim();
                    string value = trimmedLine.Substring(equalIndex + 1).Trim();

                    if (!_iniData.ContainsKey(currentSection))
                        _iniData[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                    _iniData[currentSection][key] = value;
                }
            }
        }

        public void SaveIniFile()
        {
            // Only the parsed data is written back, so comments and blank lines from the loaded
            // file are not kept.
            StringBuilder sb = new StringBuilder();

            // The "" section has no header, so it goes first; after a named section its keys
            // would load back into that section.
            foreach (var section in _iniData.OrderBy(s => !string.IsNullOrEmpty(s.Key)))
            {
                // Named sections follow in their dictionary order, since OrderBy is a stable sort.
                if (!string.IsNullOrEmpty(section.Key))
                    sb.AppendLine($"[{section.Key}]");

                foreach (var kvp in section.Value)
                {
                    sb.AppendLine($"{kvp.Key}={kvp.Value}");
                }

                sb.AppendLine();
            }

            // A bare file name has no directory part, so no folder is created.
            string? dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            File.WriteAllText(_filePath, sb.ToString(), Encoding.UTF8);
        }

        public string ReadString(string section, string key, string defaultValue = "")
        {
            if (_iniData.ContainsKey(section) && _iniData[section].ContainsKey(key))
                return _iniData[section][key];
            return defaultValue;
        }

        public int ReadInt(string section, string key, int defaultValue = 0)
        {
            // The default is passed as a string and parsed again, so an absent key and an
            // unparsable value both return defaultValue.
            string s = ReadString(section, key, defaultValue.ToString(CultureInfo.InvariantCulture));
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : defaultValue;
        }

        public double ReadDouble(string section, string key, double defaultValue = 0.0)
        {
            string s = ReadString(section, key, defaultValue.ToString(CultureInfo.InvariantCulture));
            // With AllowThousands and the invariant culture, 1,234.5 reads as 1234.5.
            return double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double result) ? result : defaultValue;
        }

        public bool ReadBool(string section, string key, bool defaultValue = false)
        {
            // The default becomes "true" or "false" once lowered, so it passes or fails the test
            // below as it should; any text other than true, 1 or yes reads as false.
            string value = ReadString(section, key, defaultValue.ToString()).ToLower();
            return value == "true" || value == "1" || value == "yes";
        }

        public void WriteString(string section, string key, string value)
        {
            if (!_iniData.ContainsKey(section))
                _iniData[section] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            _iniData[section][key] = value ?? string.Empty;
        }

        public void WriteInt(string section, string key, int value)
        {
            WriteString(section, key, value.ToString(CultureInfo.InvariantCulture));
        }

        public void WriteDouble(string section, string key, double value)
        {
            WriteString(section, key, value.ToString(CultureInfo.InvariantCulture));
        }

        public void WriteBool(string section, string key, bool value)
        {
            // Written as lowercase true or false, which ReadBool accepts.
            WriteString(section, key, value.ToString().ToLower());
        }

        public string[] GetSections()
        {
            // Includes the empty-string section when keys were read before any header or were
            // written to it.
            return [.. _iniData.Keys];
        }

        public string[] GetKeys(string section)
        {
            // An unknown section gives an empty array, not null.
            return _iniData.ContainsKey(section) ? [.. _iniData[section].Keys] : ([]);
        }

        public bool SectionExists(string section)
        {
            return _iniData.ContainsKey(section);
        }

        public bool KeyExists(string section, string key)
        {
            return _iniData.ContainsKey(section) && _iniData[section].ContainsKey(key);
        }

        public string FilePath => _filePath;
    }
}
