/*
 * Stand-in for the BepInEx loader's config file. Bind takes the value saved as `key = value` under
 * the entry's [section] (invariant culture), or the default when there is none or it can't be read,
 * and writes every bound entry back in UTF-8, with its description as a comment above it, so that a
 * user can edit the values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(string section, string key, string description)
    {
        Section = section;
        Key = key;
        Description = description;
    }

    public string Section { get; }
    public string Key { get; }
    public string Description { get; }
    public abstract object? BoxedValue { get; }
}

public class ConfigEntry<T> : ConfigEntryBase
{
    internal ConfigEntry(string section, string key, T value, string description)
        : base(section, key, description) => Value = value;

    public T Value { get; set; }
    public override object? BoxedValue => Value;
}

public class ConfigFile
{
    private readonly string _path;
    private readonly Dictionary<(string Section, string Key), string> _saved = new();
    private readonly List<ConfigEntryBase> _entries = new();

    public ConfigFile(string path)
    {
        _path = path;
        if (!File.Exists(path)) return;
        string section = "";
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
                section = line[1..^1];
            else if (!line.StartsWith('#') && line.IndexOf('=') is int eq and > 0)
                _saved[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        T value = defaultValue;
        if (_saved.TryGetValue((section, key), out string? text))
        {
            try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }
        var entry = new ConfigEntry<T>(section, key, value, description);
        _entries.Add(entry);
        Save();
        return entry;
    }

    private void Save()
    {
        var text = new StringBuilder();
        foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
        {
            text.Append($"[{section.Key}]\n\n");
            foreach (ConfigEntryBase entry in section)
                text.Append($"# {entry.Description}\n{entry.Key} = {Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)}\n\n");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, text.ToString());
    }
}
