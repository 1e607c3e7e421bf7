// Stand-in for BepInEx's configuration: a .cfg file on disk holding every bound entry, read again
// when it changes while the game runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    private readonly string path;
    private readonly List<ConfigEntryBase> entries = new();
    private Dictionary<ConfigDefinition, string> values = new();
    private DateTime lastWrite;

    public ConfigFile(string path)
    {
        this.path = path;
        if (File.Exists(path)) values = Read();
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    // The value already in the file wins over the default; the file is then written with every entry.
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
        ConfigEntry<T> entry = new(new ConfigDefinition(section, key), defaultValue, configDescription);
        if (values.TryGetValue(entry.Definition, out string text)) entry.SetText(text);
        entries.Add(entry);
        Save();
        return entry;
    }

    /// <summary>
    /// This is internal here and skips the read while the file's write time is unchanged. BepInEx's
    /// own ConfigFile.Reload is public and reads the file each time it is called.
    /// </summary>
    internal void Reload()
    {
        if (!File.Exists(path)) return;
        DateTime written = File.GetLastWriteTimeUtc(path);
        if (written == lastWrite) return;
        lastWrite = written;
        values = Read();
        foreach (ConfigEntryBase entry in entries)
            if (values.TryGetValue(entry.Definition, out string text)) entry.SetText(text);
    }

    private Dictionary<ConfigDefinition, string> Read()
    {
        Dictionary<ConfigDefinition, string> read = new();
        string section = "";
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
            else if (!line.StartsWith('#') && line.IndexOf('=') is int split and > 0)
                read[new ConfigDefinition(section, line[..split].Trim())] = line[(split + 1)..].Trim();
        }
        return read;
    }

    private void Save()
    {
        StringBuilder text = new();
        foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(entry => entry.Definition.Section))
        {
            text.Append($"[{section.Key}]\n\n");
            foreach (ConfigEntryBase entry in section)
            {
                text.Append($"## {entry.Description.Description}\n");
                text.Append($"# Setting type: {entry.SettingType.Name}\n");
                text.Append($"# Default value: {ConfigEntryBase.ToText(entry.DefaultValue)}\n");
                if (entry.Description.AcceptableValues is AcceptableValueBase range) text.Append($"# {range}\n");
                text.Append($"{entry.Definition.Key} = {ConfigEntryBase.ToText(entry.BoxedValue)}\n\n");
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, text.ToString());
        lastWrite = File.GetLastWriteTimeUtc(path);
    }
}

public sealed record ConfigDefinition(string Section, string Key);

public sealed class ConfigDescription
{
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }

    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        Description = description;
        AcceptableValues = acceptableValues;
    }
}

public abstract class AcceptableValueBase
{
    internal abstract object Clamp(object value);
}

public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    private readonly T min, max;

    public AcceptableValueRange(T minValue, T maxValue)
    {
        min = minValue;
        max = maxValue;
    }

    internal override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;

    public override string ToString() => $"Acceptable value range: From {ConfigEntryBase.ToText(min)} to {ConfigEntryBase.ToText(max)}";
}

public abstract class ConfigEntryBase
{
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public object DefaultValue { get; }
    internal abstract Type SettingType { get; }
    internal abstract object BoxedValue { get; }

    protected ConfigEntryBase(ConfigDefinition definition, object defaultValue, ConfigDescription description)
    {
        Definition = definition;
        DefaultValue = defaultValue;
        Description = description;
    }

    // Text that does not convert to the entry's type is ignored, and the value stays.
    internal void SetText(string text)
    {
        try { SetBoxed(SettingType == typeof(string) ? text : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture)); }
        catch (FormatException) { }
        catch (OverflowException) { }
    }

    internal abstract void SetBoxed(object value);

    internal static string ToText(object value) => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T value;
    public event EventHandler SettingChanged;

    internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(definition, defaultValue!, description) => value = defaultValue;

    internal override Type SettingType => typeof(T);
    internal override object BoxedValue => value!;
    internal override void SetBoxed(object boxed) => Value = (T)boxed;

    // Values out of the acceptable range are clamped; a change is announced.
    public T Value
    {
        get => value;
        // Setting a value here does not write the file. BepInEx, unlike this stub, saves the .cfg
        // after each change while SaveOnConfigSet is true, as it is by default.
        set
        {
            T next = Description.AcceptableValues is AcceptableValueBase range ? (T)range.Clamp(value!) : value;
            if (Equals(this.value, next)) return;
            this.value = next;
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
