// Stand-in for MelonLoader's preferences; not MelonLoader's code. Categories are kept in
// UserData/MelonPreferences.cfg under the working directory, in MelonLoader's layout: a [Category]
// line, then "Key = value" lines (strings quoted, booleans true/false). A category created with
// CreateCategory reads the values already in the file, so a value a user changes there is used after
// a restart, and every entry it creates is written back with its current value.
using System.Globalization;

namespace MelonLoader;

public static class MelonPreferences
{
    internal static readonly List<MelonPreferences_Category> categories = new();

    public static string FilePath => Path.Combine(Directory.GetCurrentDirectory(), "UserData", "MelonPreferences.cfg");

    public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
    {
        var category = categories.Find(existing => existing.Identifier == identifier);
        if (category is not null) return category;
        category = new MelonPreferences_Category(identifier, display_name ?? identifier);
        categories.Add(category);
        return category;
    }

    private static Dictionary<(string Category, string Key), string> stored;

    /// <summary>The value text stored for Category.Key in the file when it was first read, or null.</summary>
    internal static string Read(string category, string key)
    {
        if (stored is null)
        {
            stored = new();
            string section = null;
            foreach (var raw in File.Exists(FilePath) ? File.ReadAllLines(FilePath) : Array.Empty<string>())
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
                var equals = line.IndexOf('=');
                if (section is not null && equals > 0) stored[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
        }
        return stored.TryGetValue((category, key), out var value) ? value : null;
    }

    /// <summary>Rewrites the file from every created entry, keeping stored values not yet created.</summary>
    internal static void Save()
    {
        var lines = new List<string>();
        foreach (var category in categories)
        {
            if (lines.Count > 0) lines.Add("");
            lines.Add($"[{category.Identifier}]");
            foreach (var entry in category.Entries)
            {
                if (!string.IsNullOrEmpty(entry.Description)) lines.Add("# " + entry.Description);
                lines.Add($"{entry.Identifier} = {entry.ValueText}");
            }
            foreach (var ((section, key), value) in stored)
                if (section == category.Identifier && !category.Entries.Exists(entry => entry.Identifier == key)) lines.Add($"{key} = {value}");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllLines(FilePath, lines);
    }
}

public sealed class MelonPreferences_Category
{
    internal readonly List<MelonPreferences_Entry> Entries = new();

    internal MelonPreferences_Category(string identifier, string displayName) { Identifier = identifier; DisplayName = displayName; }

    public string Identifier { get; }

    public string DisplayName { get; }

    /// <summary>
    /// The stored value wins over default_value when the file holds a readable one. An identifier
    /// created before returns that entry.
    /// </summary>
    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
        string description = null)
    {
        if (Entries.Find(existing => existing.Identifier == identifier) is MelonPreferences_Entry<T> created) return created;
        var entry = new MelonPreferences_Entry<T>(identifier, default_value, display_name ?? identifier, description);
        var stored = MelonPreferences.Read(Identifier, identifier);
        if (stored is not null && MelonPreferences_Entry<T>.TryParse(stored, out var value)) entry.Value = value;
        Entries.Add(entry);
        MelonPreferences.Save();
        return entry;
    }
}

public abstract class MelonPreferences_Entry
{
    public string Identifier { get; protected set; }

    public string DisplayName { get; protected set; }

    public string Description { get; protected set; }

    internal abstract string ValueText { get; }
}

public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
{
    internal MelonPreferences_Entry(string identifier, T defaultValue, string displayName, string description)
    {
        Identifier = identifier; DisplayName = displayName; Description = description;
        Value = defaultValue;
    }

    public T Value { get; set; }

    internal override string ValueText => Value switch
    {
        string text => "\"" + text.Replace("\"", "\\\"") + "\"",
        bool flag => flag ? "true" : "false",
        IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
        _ => Value?.ToString() ?? "",
    };

    internal static bool TryParse(string text, out T value)
    {
        value = default;
        try
        {
            object parsed = typeof(T) == typeof(string) ? text.Trim('"')
                : typeof(T) == typeof(bool) ? bool.Parse(text)
                : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            value = (T)parsed;
            return true;
        }
        catch (FormatException) { return false; }
        catch (OverflowException) { return false; }
        catch (InvalidCastException) { return false; }
    }
}
