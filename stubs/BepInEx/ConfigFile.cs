// Stand-in for BepInEx's ConfigFile: entries bound to a plain-text .cfg file, read back and saved on change (loader stand-in).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    /// <summary>Guards every entry's value and the file; entries are read from worker threads.</summary>
    internal readonly object Sync = new();
    readonly string _path;
    readonly BepInPlugin _owner;
    readonly Dictionary<(string, string), ConfigEntryBase> _entries = new();
    /// <summary>Values read from the file that no Bind has claimed yet; they are written back as they were.</summary>
    readonly Dictionary<(string, string), string> _orphans = new();

    internal ConfigFile(string path, BepInPlugin owner)
    {
        _path = path;
        _owner = owner;
        if (!File.Exists(path)) return;
        string section = "";
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
            int eq = line.IndexOf('=');
            if (eq > 0) _orphans[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        => Bind(section, key, defaultValue, new ConfigDescription(description));

    /// <summary>
    /// Section and key aren't checked here; BepInEx throws on characters such as '=' or ']'.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
    {
        lock (Sync)
        {
            if (_entries.TryGetValue((section, key), out var old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(this, defaultValue, description);
            if (_orphans.Remove((section, key), out string text)) entry.SetText(text);
            _entries[(section, key)] = entry;
            Save();
            return entry;
        }
    }

    public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
    {
        lock (Sync)
        {
            entry = _entries.GetValueOrDefault((section, key)) as ConfigEntry<T>;
            return entry != null;
        }
    }

    internal void Save()
    {
        lock (Sync)
        {
            var sb = new StringBuilder();
            sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n");
            var rows = _entries.Select(e => (e.Key, Entry: e.Value, Text: e.Value.GetText()))
                .Concat(_orphans.Select(o => (o.Key, Entry: (ConfigEntryBase)null, Text: o.Value)));
            foreach (var group in rows.GroupBy(r => r.Key.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append($"\n[{group.Key}]\n");
                foreach (var (k, entry, text) in group.OrderBy(r => r.Key.Item2, StringComparer.Ordinal))
                {
                    sb.Append('\n');
                    if (entry != null) sb.Append(entry.Header());
                    sb.Append($"{k.Item2} = {text}\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }
    }

    /// <summary>A value in the file's text form.</summary>
    internal static string ToText(object value) => value switch
    {
        bool b => b ? "true" : "false",
        IFormattable f and not Enum => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value?.ToString() ?? "",
    };

    /// <summary>Parses the file's text form; throws when it doesn't fit the type.</summary>
    internal static object FromText(string text, Type type)
    {
        // Strings are read as written here; BepInEx unescapes backslash sequences.
        if (type == typeof(string)) return text;
        if (type.IsEnum) return Enum.Parse(type, text, true);
        if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Parse(text);
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}

public sealed class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        Description = description;
        AcceptableValues = acceptableValues;
    }

    internal string Description { get; }
    internal AcceptableValueBase AcceptableValues { get; }
}

public abstract class AcceptableValueBase
{
    internal abstract object Clamp(object value);
    internal abstract string Describe();
}

public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    readonly T _min, _max;

    /// <summary>
    /// A min not below max isn't rejected here; BepInEx throws ArgumentException.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue)
    {
        _min = minValue;
        _max = maxValue;
    }

    internal override object Clamp(object value)
    {
        var v = (T)value;
        return v.CompareTo(_min) < 0 ? _min : v.CompareTo(_max) > 0 ? _max : v;
    }

    internal override string Describe() => $"# Acceptable value range: From {ConfigFile.ToText(_min)} to {ConfigFile.ToText(_max)}\n";
}
