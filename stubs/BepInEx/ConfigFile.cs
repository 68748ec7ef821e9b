// Stand-in for BepInEx.Configuration.ConfigFile: a plugin's settings, kept in a plain INI-like .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

/// <summary>
/// This stub accepts any characters in section and key, whereas BepInEx throws on characters such
/// as '=', '[' or a newline that would break the file.
/// </summary>
public sealed record ConfigDefinition(string Section, string Key)
{
    public override string ToString() => $"{Section}.{Key}";
}

/// <summary>
/// One entry per section and key however often it is bound; the file is read when an entry is first
/// bound (a saved value wins over the default) and written whole whenever a value changes.
/// </summary>
public sealed class ConfigFile(string path, bool saveOnInit)
{
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
    // Values read from the file, including entries nobody has bound; those are written back unchanged.
    private readonly Dictionary<ConfigDefinition, string> saved = new();
    private readonly object sync = new();

    public string ConfigFilePath { get; } = Path.GetFullPath(path);

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        => Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
    {
        lock (sync)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var existing))
            {
                return existing as ConfigEntry<T>
                    ?? throw new InvalidOperationException($"{definition} is already bound as {existing.SettingType.Name}.");
            }

            // The file is reread at each new bind here, whereas BepInEx reads it when the
            // ConfigFile is created and on Reload.
            Reload();
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(""));
            entries.Add(definition, entry);
            if (saved.TryGetValue(definition, out var text)) entry.Load(text);
            if (saveOnInit) Save();
            return entry;
        }
    }

    public void Save()
    {
        lock (sync)
        {
            var sections = new SortedDictionary<string, SortedDictionary<string, (string Description, string Value)>>(StringComparer.Ordinal);
            void Add(ConfigDefinition definition, string description, string value)
            {
                if (!sections.TryGetValue(definition.Section, out var keys))
                    sections.Add(definition.Section, keys = new(StringComparer.Ordinal));
                keys[definition.Key] = (description, value);
            }

            foreach (var (definition, value) in saved) Add(definition, "", value);
            foreach (var (definition, entry) in entries) Add(definition, entry.Description.Description, entry.GetSerializedValue());
            // Each entry gets only its description lines here, whereas BepInEx also writes a file
            // header and each entry's setting type and default value.
            var text = new StringBuilder();
            foreach (var (section, keys) in sections)
            {
                text.Append('[').Append(section).Append("]\n");
                foreach (var (key, (description, value)) in keys)
                {
                    text.Append('\n');
                    foreach (var line in description.Split('\n').Where(line => line.Length > 0)) text.Append("# ").Append(line.TrimEnd('\r')).Append('\n');
                    text.Append(key).Append(" = ").Append(value).Append('\n');
                }

                text.Append('\n');
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    private void Reload()
    {
        if (!File.Exists(ConfigFilePath)) return;
        saved.Clear();
        var section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
            var equals = line.IndexOf('=');
            if (equals > 0) saved[new ConfigDefinition(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
        }
    }

    // Invariant culture so a file written on one machine reads the same on another; enums by name.
    internal static string Serialize(object? value) => value switch
    {
        null => "",
        bool flag => flag ? "true" : "false",
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    internal static object Deserialize(string text, Type type)
        => type == typeof(string) ? text
            : type.IsEnum ? Enum.Parse(type, text, true)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
}
