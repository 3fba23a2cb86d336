using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace GHWoRLauncherNative
{
    /// <summary>
    /// Line-based editor of ghm-launcher.toml. Only the lines of the keys that are set or removed
    /// change; every other line, comments included, is written back as it was read.
    /// </summary>
    sealed class TomlFile
    {
        readonly string path;
        readonly List<string> lines = new List<string>();

        public TomlFile(string path)
        {
            this.path = path;
            if (File.Exists(path)) lines.AddRange(File.ReadAllLines(path, Encoding.UTF8));
        }

        int IndexOf(string key, int start)
        {
            for (int i = start; i < lines.Count; i++)
            {
                int sep = lines[i].IndexOf('=');
                if (sep > 0 && string.Equals(lines[i].Substring(0, sep).Trim(), key, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        /// <summary>
        /// The first line of the key wins. A quoted value comes back without its quotes and with
        /// \\ and \" unescaped, so "C:\\Games" gives C:\Games. A trailing # comment is dropped.
        /// </summary>
        public string Get(string key, string fallback)
        {
            int i = IndexOf(key, 0);
            if (i < 0) return fallback;
            string v = lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
            Match m = Regex.Match(v, @"^(""(?:[^""\\]|\\.)*""|.+?)\s*(?:#.*)?$");
            if (m.Success) v = m.Groups[1].Value;
            if (v.Length < 2 || v[0] != '"' || v[v.Length - 1] != '"') return v;
            StringBuilder sb = new StringBuilder();
            for (int c = 1; c < v.Length - 1; c++)
            {
                if (v[c] == '\\' && c + 1 < v.Length - 1 && (v[c + 1] == '\\' || v[c + 1] == '"')) c++;
                sb.Append(v[c]);
            }
            return sb.ToString();
        }

        public int GetInt(string key, int fallback)
        {
            int value;
            return int.TryParse(Get(key, ""), out value) ? value : fallback;
        }

        public bool GetBool(string key, bool fallback)
        {
            bool value;
            return bool.TryParse(Get(key, ""), out value) ? value : fallback;
        }

        /// <summary>
        /// rawValue is written as it is, so callers pass Quote(...), Bool(...) or a bare number.
        /// </summary>
        public void Set(string key, string rawValue)
        {
            string line = key + " = " + rawValue;
            int i = IndexOf(key, 0);
            if (i >= 0) lines[i] = line; else lines.Add(line);
        }

        public void Remove(string key)
        {
            for (int i = IndexOf(key, 0); i >= 0; i = IndexOf(key, i)) lines.RemoveAt(i);
        }

        public void Save()
        {
            File.WriteAllLines(path, lines.ToArray(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Each line the pattern matches, in file order, as group 1 → group 2.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> Matching(string pattern)
        {
            foreach (string line in lines)
            {
                Match m = Regex.Match(line, pattern);
                if (m.Success) yield return new KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[2].Value);
            }
        }

        public static string Quote(string value)
        {
            return "\"" + (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        public static string Bool(bool value) { return value ? "true" : "false"; }
    }
}
