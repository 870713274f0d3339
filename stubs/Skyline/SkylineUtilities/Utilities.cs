// Stand-in for the SystemLink platform (utility library and configuration service); written from this project's callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using Newtonsoft.Json.Linq;

namespace NationalInstruments.Skyline.SkylineUtilities
{
    /// <summary>
    /// Configuration sections. The stand-in reads section S from S.json in the folder named by the environment
    /// variable SKYLINE_CONFIG_DIR, else from Config/ beside the assembly: a JSON object of settings, either flat
    /// or wrapped as { "S": { ... } }. A missing file gives no section.
    /// </summary>
    public static class ConfigurationManagerService
    {
        public static Dictionary<string, string> GetSection(List<SectionKeyValues> sections, string name) =>
            sections?.FirstOrDefault(s => s.Section == name)?.KeyValues;

        public static T GetValue<T>(Dictionary<string, string> section, string key, T defaultValue)
        {
            if (section == null || !section.TryGetValue(key, out var value) || value == null)
            {
                return defaultValue;
            }
            try
            {
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                return defaultValue;
            }
        }

        public static List<SectionKeyValues> ReadSections(IEnumerable<string> names)
        {
            var folder = Environment.GetEnvironmentVariable("SKYLINE_CONFIG_DIR") ?? Path.Combine(AppContext.BaseDirectory, "Config");
            var sections = new List<SectionKeyValues>();
            foreach (var name in names ?? Enumerable.Empty<string>())
            {
                var path = Path.Combine(folder, name + ".json");
                if (File.Exists(path))
                {
                    var root = JObject.Parse(File.ReadAllText(path));
                    var settings = root[name] as JObject ?? root;
                    sections.Add(new SectionKeyValues
                    {
                        Section = name,
                        KeyValues = settings.Properties().ToDictionary(p => p.Name, p => p.Value.ToString())
                    });
                }
            }
            return sections;
        }
    }

    /// <summary>
    /// Brings stored data up to <see cref="LatestVersion"/>, one migration at a time.
    /// </summary>
    public abstract class DataMigrationManager
    {
        public abstract int LatestVersion { get; }

        public abstract int GetCurrentVersion();

        public abstract void UpdateVersion(int version);

        /// <summary>
        /// The migration from a version; it returns the version it brought the data to. Null when none.
        /// </summary>
        public abstract Func<int> GetMigration(int version);

        /// <summary>
        /// Called when the stored data is newer than this code knows.
        /// </summary>
        public abstract void HandleDowngrade();

        public void Migrate()
        {
            var version = GetCurrentVersion();
            if (version > LatestVersion)
            {
                HandleDowngrade();
                return;
            }
            while (version < LatestVersion)
            {
                var migration = GetMigration(version) ?? throw new InvalidOperationException($"No data migration from version {version}.");
                version = migration();
                UpdateVersion(version);
            }
        }
    }

    /// <summary>
    /// A record of the data version (stored by the migration manager; Id maps to _id).
    /// </summary>
    public class DataVersionModel
    {
        public string Id { get; set; }
        public DateTime Timestamp { get; set; }
        public int Version { get; set; }
    }

    public static class TagPathUtilities
    {
        /// <summary>
        /// The system (minion) id a tag path starts with: the part before its first ".", or empty.
        /// </summary>
        public static string GetMinionIdFromTagPath(string tagPath)
        {
            var dot = tagPath?.IndexOf('.') ?? -1;
            return dot > 0 ? tagPath.Substring(0, dot) : string.Empty;
        }
    }

    public static class RegexUtility
    {
        /// <summary>
        /// Replaces each {key} by the field's value; unknown keys stay.
        /// </summary>
        public static string ExpandTemplatedString(string text, Dictionary<string, string> fields) =>
            text == null ? null : Regex.Replace(text, @"\{([^{}]+)\}",
                m => fields != null && fields.TryGetValue(m.Groups[1].Value, out var value) ? value : m.Value);

        /// <summary>
        /// The anchored regular expression of a glob, where * matches any run of characters.
        /// </summary>
        public static string GetGlobRegex(string glob) => "^" + Regex.Escape(glob).Replace(@"\*", ".*") + "$";
    }
}
