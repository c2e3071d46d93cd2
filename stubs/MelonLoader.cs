// Stand-in for MelonLoader, the mod loader that runs the mod inside the game: the assembly
// attributes it finds mods by, the mod base class, its logger and the preferences file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    /// <summary>
    /// Version and author are dropped in this stub; MelonLoader's attribute keeps them as
    /// properties.
    /// </summary>
    public MelonInfoAttribute(Type type, string name, string version, string author)
    {
        SystemType = type;
        Name = name;
    }

    public Type SystemType { get; }

    public string Name { get; }
}

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonGameAttribute : Attribute
{
    /// <summary>
    /// Both arguments are dropped in this stub; MelonLoader's attribute keeps the developer and
    /// game names.
    /// </summary>
    public MelonGameAttribute(string developer, string name)
    {
    }
}

public abstract class MelonMod
{
    protected MelonMod()
    {
        // The loader only creates mods whose assembly carries MelonInfo.
        LoggerInstance = new MelonLogger.Instance(GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>().Name);
    }

    public MelonLogger.Instance LoggerInstance { get; }

    public virtual void OnInitializeMelon()
    {
    }

    public virtual void OnUpdate()
    {
    }

    public virtual void OnLateUpdate()
    {
    }

    public virtual void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
    }

    public virtual void OnDeinitializeMelon()
    {
    }
}

public static class MelonLogger
{
    public sealed class Instance
    {
        private readonly string _name;

        public Instance(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Writes only to the console, with no timestamp; MelonLoader also adds the time and writes
        /// to its log file.
        /// </summary>
        public void Msg(string text)
        {
            Console.WriteLine("[" + _name + "] " + text);
        }

        public void Warning(string text)
        {
            Console.WriteLine("[" + _name + "] [Warning] " + text);
        }
    }
}

public static class MelonPreferences
{
    private const string FilePath = "UserData/MelonPreferences.cfg";

    private static readonly List<MelonPreferences_Category> _categories = new List<MelonPreferences_Category>();

    public static MelonPreferences_Category CreateCategory(string identifier)
    {
        _categories.RemoveAll(category => category.Identifier == identifier);
        MelonPreferences_Category created = new MelonPreferences_Category(identifier);
        _categories.Add(created);
        return created;
    }

    /// <summary>
    /// Writes plain key = value lines with .NET formatting, so a bool is saved as True; MelonLoader
    /// writes TOML, where it is true.
    /// </summary>
    public static void Save()
    {
        StringBuilder text = new StringBuilder();
        foreach (MelonPreferences_Category category in _categories)
        {
            text.AppendLine("[" + category.Identifier + "]");
            foreach (MelonPreferences_Entry entry in category.Entries)
                text.AppendLine(entry.Identifier + " = " + entry.ValueText);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        File.WriteAllText(FilePath, text.ToString());
    }

    internal static string ReadSaved(string categoryIdentifier, string entryIdentifier)
    {
        if (!File.Exists(FilePath))
            return null;

        string section = null;
        foreach (string rawLine in File.ReadAllLines(FilePath))
        {
            string line = rawLine.Trim();
            int equals = line.IndexOf('=');
            if (line.StartsWith("[") && line.EndsWith("]"))
                section = line.Substring(1, line.Length - 2);
            else if (section == categoryIdentifier && equals > 0 && line.Substring(0, equals).Trim() == entryIdentifier)
                return line.Substring(equals + 1).Trim();
        }
        return null;
    }
}

public sealed class MelonPreferences_Category
{
    internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

    internal MelonPreferences_Category(string identifier)
    {
        Identifier = identifier;
    }

    public string Identifier { get; }

    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue)
    {
        string saved = MelonPreferences.ReadSaved(Identifier, identifier);
        T value = saved != null ? (T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
        MelonPreferences_Entry<T> entry = new MelonPreferences_Entry<T>(identifier, value);
        Entries.Add(entry);
        return entry;
    }
}

public abstract class MelonPreferences_Entry
{
    protected MelonPreferences_Entry(string identifier)
    {
        Identifier = identifier;
    }

    public string Identifier { get; }

    internal abstract string ValueText { get; }
}

public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
{
    internal MelonPreferences_Entry(string identifier, T value) : base(identifier)
    {
        Value = value;
    }

    public T Value { get; set; }

    internal override string ValueText => Convert.ToString(Value, CultureInfo.InvariantCulture);
}
