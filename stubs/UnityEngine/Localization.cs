/*
 * Stand-in for the engine's localization package: one English string table, read once, on first
 * use, from Localization/StringTable.txt beside the running assembly. Each line there is
 * "key=value", and "\n" in a value stands for a new line. A key the table lacks gives a plain
 * "No translation found for 'key'".
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    public class LocalizedString
    {
        public string Key;
    }
}

namespace UnityEngine.Localization.Tables
{
    public class StringTable
    {
        public readonly Dictionary<string, string> Entries = new Dictionary<string, string>();

        /// <summary>
        /// Reads the table file; a missing file gives an empty table.
        /// </summary>
        public static StringTable Load(string path)
        {
            var table = new StringTable();
            if (!File.Exists(path))
                return table;
            foreach (string line in File.ReadAllLines(path))
            {
                int split = line.IndexOf('=');
                if (split > 0)
                    table.Entries[line.Substring(0, split).Trim()] = line.Substring(split + 1).Replace("\\n", "\n");
            }
            return table;
        }
    }
}

namespace UnityEngine.Localization.Settings
{
    public class LocalizedStringDatabase
    {
        private readonly Lazy<StringTable> table = new Lazy<StringTable>(() =>
            StringTable.Load(Path.Combine(AppContext.BaseDirectory, "Localization", "StringTable.txt")));

        public string GetLocalizedString(string key)
        {
            string value;
            if (table.Value.Entries.TryGetValue(key, out value))
                return value;
            return "No translation found for '" + key + "'";
        }
    }

    public static class LocalizationSettings
    {
        public static readonly LocalizedStringDatabase StringDatabase = new LocalizedStringDatabase();
    }
}
