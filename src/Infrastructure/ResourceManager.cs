using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Alsaren.Infrastructure
{
    /// <summary>
    /// Reads the program's resource file (Resources.ini beside the program): sections of key=value
    /// lines. Relative PathManager entries are folders under the data folder. It never throws, so
    /// static initialisers may call it.
    /// </summary>
    public static class ResourceManager
    {
        private static readonly object Locker = new object();
        /// <summary>
        /// The file is loaded once, on first read, and never reloaded; edits to it apply only after
        /// a restart.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> _sections;

        public static string DataFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");

        public static T GetValue<T>(string section, string key, T defaultValue)
        {
            var text = Read(section, key);
            if (text == null)
            {
                return defaultValue;
            }

            // A relative PathManager value becomes rooted, so Logs reads as the Logs folder inside
            // Data under the program folder.
            if (section == "PathManager" && !Path.IsPathRooted(text))
            {
                text = Path.Combine(DataFolder, text);
            }

            try
            {
                // The invariant culture makes "1.5" parse alike on every locale; a value that
                // fails to convert yields the default.
                return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static string AppSettings(string section, string key, string defaultValue)
        {
            return GetValue(section, key, defaultValue);
        }

        private static string Read(string section, string key)
        {
            lock (Locker)
            {
                if (_sections == null)
                {
                    _sections = Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources.ini"));
                }

                return _sections.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var value) ? value : null;
            }
        }

        private static Dictionary<string, Dictionary<string, string>> Load(string file)
        {
            // Section and key names match ignoring case.
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Dictionary<string, string> current = null;
                foreach (var rawLine in File.ReadAllLines(file))
                {
                    var line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith(";"))
                    {
                        continue;
                    }

                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        // A repeated header starts that section afresh, dropping the keys given
                        // under the earlier one.
                        sections[line.Substring(1, line.Length - 2)] = current;
                        continue;
                    }

                    var index = line.IndexOf('=');
                    // Lines before any header, or with no name before '=', are skipped. The value
                    // keeps any later '=', and a repeated key keeps its last value.
                    if (current != null && index > 0)
                    {
                        current[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
                    }
                }
            }
            catch (Exception)
            {
                // A missing or unreadable file leaves every value at its default.
            }

            return sections;
        }
    }
}
