// Stand-in for the MelonLoader mod loader (mods, logger, preferences, coroutines): written from the callers, not the loader.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MelonLoader
{
    /// <summary>Names the mod class of an assembly for the loader.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        { SystemType = type; Name = name; Version = version; Author = author; }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    /// <summary>A mod. The loader fills Info, LoggerInstance and HarmonyInstance, then calls the hooks.</summary>
    public abstract class MelonMod
    {
        public MelonInfoAttribute Info { get; set; }
        public MelonLogger.Instance LoggerInstance { get; set; }
        public HarmonyLib.Harmony HarmonyInstance { get; set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
    }

    /// <summary>The loader's log: each line goes through StandIn.Log.</summary>
    public static class MelonLogger
    {
        internal static void Write(string name, string kind, string txt) => StandIn.Log.Write("[" + name + "] " + kind + txt);

        /// <summary>A mod's own logger: lines start with its name.</summary>
        public class Instance
        {
            public Instance(string name) => Name = name;
            public string Name { get; }
            public void Msg(string txt) => Write(Name, "", txt);
            public void Warning(string txt) => Write(Name, "[WARNING] ", txt);
            public void Error(string txt) => Write(Name, "[ERROR] ", txt);
        }
    }

    /// <summary>Preferences: categories of typed entries, kept in UserData/MelonPreferences.cfg.</summary>
    public static class MelonPreferences
    {
        internal static readonly List<MelonPreferences_Category> Categories = new();
        internal static Dictionary<string, Dictionary<string, string>> Saved;

        internal static string FilePath => Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        /// <summary>The saved texts, read from the file on first use.</summary>
        internal static Dictionary<string, Dictionary<string, string>> FileTexts
        {
            get
            {
                if (Saved != null) return Saved;
                Saved = new Dictionary<string, Dictionary<string, string>>();
                Dictionary<string, string> cur = null;
                if (File.Exists(FilePath))
                    foreach (string raw in File.ReadAllLines(FilePath))
                    {
                        string line = raw.Trim();
                        int eq = line.IndexOf('=');
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            string id = line[1..^1];
                            if (!Saved.TryGetValue(id, out cur)) Saved[id] = cur = new Dictionary<string, string>();
                        }
                        else if (cur != null && eq > 0) cur[line[..eq].Trim()] = line[(eq + 1)..].Trim();
                    }
                return Saved;
            }
        }

        /// <summary>A category's saved texts, made empty when it has none.</summary>
        internal static Dictionary<string, string> Texts(string id)
            => FileTexts.TryGetValue(id, out var t) ? t : FileTexts[id] = new Dictionary<string, string>();

        public static MelonPreferences_Category GetCategory(string identifier)
            => Categories.FirstOrDefault(c => c.Identifier == identifier);

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            var c = GetCategory(identifier);
            if (c == null) Categories.Add(c = new MelonPreferences_Category(identifier));
            return c;
        }

        /// <summary>Writes every category (and saved ones no mod made this run) to the file.</summary>
        public static void Save()
        {
            foreach (var c in Categories)
            {
                var texts = Texts(c.Identifier);
                foreach (var e in c.Entries) texts[e.Identifier] = e.Text;
            }
            var sb = new System.Text.StringBuilder();
            foreach (var (id, texts) in FileTexts)
            {
                sb.Append('[').Append(id).Append("]\n");
                foreach (var (k, v) in texts) sb.Append(k).Append(" = ").Append(v).Append('\n');
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, sb.ToString());
        }
    }

    public class MelonPreferences_Category
    {
        internal MelonPreferences_Category(string id) => Identifier = id;
        public string Identifier { get; }
        public List<MelonPreferences_Entry> Entries { get; } = new();

        /// <summary>An entry holding the saved value when the file has one, else the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
            string description = null, bool is_hidden = false)
        {
            if (Entries.FirstOrDefault(x => x.Identifier == identifier) is MelonPreferences_Entry<T> old) return old;
            var e = new MelonPreferences_Entry<T> { Identifier = identifier, Value = default_value };
            if (MelonPreferences.FileTexts.TryGetValue(Identifier, out var texts) && texts.TryGetValue(identifier, out var text))
                e.Text = text;
            Entries.Add(e);
            return e;
        }

        public void SaveToFile(bool printmsg = true) => MelonPreferences.Save();
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }

        /// <summary>The value as the file keeps it; setting it parses the text (a bad text is ignored).</summary>
        internal abstract string Text { get; set; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }

        internal override string Text
        {
            get => Value is string s ? System.Text.Json.JsonSerializer.Serialize(s) : Convert.ToString(Value, CultureInfo.InvariantCulture);
            set
            {
                string v = value.Trim();
                try
                {
                    if (typeof(T) == typeof(string))
                        Value = (T)(object)(v.StartsWith("\"") ? System.Text.Json.JsonSerializer.Deserialize<string>(v) : v);
                    else if (typeof(T).IsEnum) Value = (T)Enum.Parse(typeof(T), v, true);
                    else Value = (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception) { }
            }
        }
    }

    /// <summary>Coroutines stepped once a frame (StandIn.Frame.AfterUpdate); a routine yields null to wait a frame.</summary>
    public static class MelonCoroutines
    {
        private static readonly List<IEnumerator> Running = new();

        /// <summary>Runs the routine up to its first yield now; the rest runs frame by frame.</summary>
        public static object Start(IEnumerator routine)
        {
            if (Step(routine)) Running.Add(routine);
            return routine;
        }

        internal static void StepAll()
        {
            foreach (var r in Running.ToArray())
                if (!Step(r)) Running.Remove(r);
        }

        // Advances one routine to its next yield; false when it has ended (or thrown, which is logged).
        private static bool Step(IEnumerator r)
        {
            try { return r.MoveNext(); }
            catch (Exception ex) { MelonLogger.Write("MelonLoader", "[ERROR] ", ex.ToString()); return false; }
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        private static string _dir = Path.Combine(Environment.CurrentDirectory, "UserData");

        /// <summary>The user-data folder. Setting it forgets every preference category and reads the
        /// preferences of the new folder.</summary>
        public static string UserDataDirectory
        {
            get => _dir;
            set { _dir = value; MelonPreferences.Categories.Clear(); MelonPreferences.Saved = null; }
        }
    }
}

namespace StandIn
{
    /// <summary>Driver access to the preferences.</summary>
    public static class Prefs
    {
        /// <summary>Sets an entry's value from text at once and writes the file.</summary>
        public static void Set(string category, string entry, string text)
        {
            MelonLoader.MelonPreferences.Texts(category)[entry] = text;
            var e = MelonLoader.MelonPreferences.GetCategory(category)?.Entries.FirstOrDefault(x => x.Identifier == entry);
            if (e != null) e.Text = text;
            MelonLoader.MelonPreferences.Save();
        }
    }
}
