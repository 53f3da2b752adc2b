// Stand-in for BepInEx's config entries (loader stand-in).
using System;

namespace BepInEx.Configuration;

public abstract class ConfigEntryBase
{
    internal readonly ConfigFile File;
    internal readonly ConfigDescription Description;

    private protected ConfigEntryBase(ConfigFile file, ConfigDescription description)
    {
        File = file;
        Description = description;
    }

    public abstract object BoxedValue { get; set; }
    public abstract object DefaultValue { get; }
    internal abstract Type SettingType { get; }

    internal string GetText() => ConfigFile.ToText(BoxedValue);

    /// <summary>Takes a value from the file; text that doesn't parse leaves the value as it is.</summary>
    internal void SetText(string text)
    {
        // Text that doesn't parse is dropped silently here; BepInEx logs a warning and keeps the
        // value.
        try { BoxedValue = ConfigFile.FromText(text, SettingType); }
        catch (Exception) { }
    }

    /// <summary>The comment lines written above the entry in the file.</summary>
    internal string Header()
    {
        string s = "";
        foreach (string line in (Description.Description ?? "").Split('\n'))
            if (line.Trim().Length > 0) s += "## " + line.Trim() + "\n";
        s += $"# Setting type: {SettingType.Name}\n# Default value: {ConfigFile.ToText(DefaultValue)}\n";
        if (Description.AcceptableValues != null) s += Description.AcceptableValues.Describe();
        else if (SettingType.IsEnum) s += $"# Acceptable values: {string.Join(", ", Enum.GetNames(SettingType))}\n";
        return s;
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    readonly T _default;
    T _value;

    internal ConfigEntry(ConfigFile file, T defaultValue, ConfigDescription description)
        : base(file, description)
    {
        _default = _value = Clamp(defaultValue);
    }

    /// <summary>Thread-safe; setting a different value saves the file.</summary>
    public T Value
    {
        get { lock (File.Sync) return _value; }
        // No SettingChanged event is raised here, unlike BepInEx.
        set
        {
            lock (File.Sync)
            {
                value = Clamp(value);
                if (ConfigFile.ToText(value) == ConfigFile.ToText(_value)) { _value = value; return; }
                _value = value;
                File.Save();
            }
        }
    }

    public override object BoxedValue { get => Value; set => Value = (T)value; }
    public override object DefaultValue => _default;
    internal override Type SettingType => typeof(T);

    T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
}
