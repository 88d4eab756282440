// Stand-in for MelonLoader's MelonPreferences: categories of named, typed entries kept in
// MelonPreferences.cfg in the user-data folder. The file is plain text, one "[category]" line
// before each category's entries and one "name = value" line an entry (strings in double quotes,
// "#" lines are the entries' descriptions). It is read when the first category is asked for, an
// entry created with a name the file has starts from the file's value, and Save writes every
// entry back (keeping the lines of categories and entries that nobody created this run).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MelonLoader.Utils;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        internal static readonly object Gate = new object();
        static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        // What the file said: category -> (entry name, value text), in the file's order.
        static readonly List<string> StoredOrder = new List<string>();
        static readonly Dictionary<string, List<KeyValuePair<string, string>>> Stored =
            new Dictionary<string, List<KeyValuePair<string, string>>>();
        static string _loadedFrom;

        static string FilePath { get { return Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg"); } }

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            lock (Gate)
            {
                EnsureLoaded();
                MelonPreferences_Category c = Find(identifier);
                if (c != null) return c;
                c = new MelonPreferences_Category(identifier);
                Categories.Add(c);
                return c;
            }
        }

        // Null when no category of that name was created.
        public static MelonPreferences_Category GetCategory(string identifier)
        {
            lock (Gate) { return Find(identifier); }
        }

        public static void Save()
        {
            lock (Gate)
            {
                EnsureLoaded();
                var sb = new StringBuilder();
                var names = new List<string>(StoredOrder);
                foreach (MelonPreferences_Category c in Categories)
                    if (!names.Contains(c.Identifier)) names.Add(c.Identifier);
                foreach (string name in names)
                {
                    if (sb.Length > 0) sb.Append('\n');
                    sb.Append('[').Append(name).Append("]\n");
                    MelonPreferences_Category c = Find(name);
                    var written = new HashSet<string>();
                    if (c != null)
                    {
                        foreach (MelonPreferences_Entry e in c.Entries)
                        {
                            if (!string.IsNullOrEmpty(e.Description))
                                sb.Append("# ").Append(e.Description.Replace('\r', ' ').Replace('\n', ' ')).Append('\n');
                            sb.Append(e.Identifier).Append(" = ").Append(e.ValueText()).Append('\n');
                            written.Add(e.Identifier);
                        }
                    }
                    List<KeyValuePair<string, string>> old;
                    if (Stored.TryGetValue(name, out old))
                        foreach (var kv in old)
                            if (!written.Contains(kv.Key)) sb.Append(kv.Key).Append(" = ").Append(kv.Value).Append('\n');
                }
                File.WriteAllText(FilePath, sb.ToString());
            }
        }

        static MelonPreferences_Category Find(string identifier)
        {
            foreach (MelonPreferences_Category c in Categories)
                if (c.Identifier == identifier) return c;
            return null;
        }

        // The file's text for an entry, or null.
        internal static string StoredText(string category, string entry)
        {
            List<KeyValuePair<string, string>> list;
            if (!Stored.TryGetValue(category, out list)) return null;
            foreach (var kv in list)
                if (kv.Key == entry) return kv.Value;
            return null;
        }

        static void EnsureLoaded()
        {
            string path = FilePath;
            if (_loadedFrom == path) return;
            _loadedFrom = path;
            StoredOrder.Clear();
            Stored.Clear();
            if (!File.Exists(path)) return;
            List<KeyValuePair<string, string>> section = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    if (!Stored.TryGetValue(name, out section))
                    {
                        section = new List<KeyValuePair<string, string>>();
                        Stored[name] = section;
                        StoredOrder.Add(name);
                    }
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0 || section == null) continue;
                // Everything after the first '=' is kept as the value, so a trailing '#' comment
                // stays in it. A string entry keeps the comment and other types fail to parse and
                // start from the default, whereas MelonLoader's TOML reader drops such comments.
                section.Add(new KeyValuePair<string, string>(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
            }
        }

        internal static string Format(object value)
        {
            if (value == null) return "\"\"";
            if (value is string s) return Quote(s);
            if (value is bool b) return b ? "true" : "false";
            if (value is float f) return f.ToString("R", CultureInfo.InvariantCulture);
            if (value is double d) return d.ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // Reads a value of type T from its text; false when the text doesn't hold one.
        internal static bool TryParse<T>(string text, out T value)
        {
            value = default(T);
            try
            {
                // Besides string, bool, float and double, only types that Convert.ChangeType can
                // make from text are read. An enum or array entry here therefore always starts
                // from its default, while MelonLoader reads those from its TOML file.
                object v;
                if (typeof(T) == typeof(string)) v = Unquote(text);
                else if (typeof(T) == typeof(bool)) v = bool.Parse(text);
                else if (typeof(T) == typeof(float)) v = float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                else if (typeof(T) == typeof(double)) v = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                else v = Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                value = (T)v;
                return true;
            }
            catch (Exception) { return false; }
        }

        static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char ch in s)
            {
                if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
                else if (ch == '\n') sb.Append("\\n");
                else if (ch == '\r') sb.Append("\\r");
                else if (ch == '\t') sb.Append("\\t");
                else sb.Append(ch);
            }
            return sb.Append('"').ToString();
        }

        static string Unquote(string text)
        {
            if (text.Length < 2 || text[0] != '"' || text[text.Length - 1] != '"') return text;
            var sb = new StringBuilder();
            for (int i = 1; i < text.Length - 1; i++)
            {
                char ch = text[i];
                if (ch == '\\' && i + 1 < text.Length - 1)
                {
                    char n = text[++i];
                    sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
                }
                else sb.Append(ch);
            }
            return sb.ToString();
        }
    }

    public class MelonPreferences_Category
    {
        public string Identifier { get; }
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        // An entry of this name created before is returned as it is; a new one starts from the
        // file's value when the file has one of its type, else from the default.
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string description = null)
        {
            lock (MelonPreferences.Gate)
            {
                foreach (MelonPreferences_Entry e in Entries)
                {
                    if (e.Identifier != identifier) continue;
                    if (e is MelonPreferences_Entry<T> same) return same;
                    throw new InvalidOperationException("preference " + Identifier + "." + identifier + " exists with another type");
                }
                T value = default_value;
                string text = MelonPreferences.StoredText(Identifier, identifier);
                T stored;
                if (text != null && MelonPreferences.TryParse(text, out stored)) value = stored;
                var entry = new MelonPreferences_Entry<T>(identifier, description, value);
                Entries.Add(entry);
                return entry;
            }
        }

        // Null when there is no entry of that name and type.
        public MelonPreferences_Entry<T> GetEntry<T>(string identifier)
        {
            lock (MelonPreferences.Gate)
            {
                foreach (MelonPreferences_Entry e in Entries)
                    if (e.Identifier == identifier) return e as MelonPreferences_Entry<T>;
                return null;
            }
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; }
        public string Description { get; }

        protected MelonPreferences_Entry(string identifier, string description)
        {
            Identifier = identifier;
            Description = description;
        }

        internal abstract string ValueText();
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        /// <summary>
        /// Setting Value here raises no change event, unlike MelonLoader's entries, which raise
        /// OnEntryValueChanged.
        /// </summary>
        public T Value { get; set; }

        internal MelonPreferences_Entry(string identifier, string description, T value) : base(identifier, description)
        {
            Value = value;
        }

        internal override string ValueText() { return MelonPreferences.Format(Value); }
    }
}
