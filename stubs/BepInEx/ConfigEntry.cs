// Stand-in for BepInEx.Configuration's entries, descriptions and acceptable value ranges.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration;

public abstract class ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object? defaultValue, ConfigDescription description)
{
    public ConfigFile ConfigFile { get; } = configFile;
    public ConfigDefinition Definition { get; } = definition;
    public ConfigDescription Description { get; } = description;
    public Type SettingType { get; } = settingType;
    public object? DefaultValue { get; } = defaultValue;
    public abstract object? BoxedValue { get; set; }

    public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue);
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T value;

    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(file, definition, typeof(T), defaultValue, description)
    {
        value = Clamp(defaultValue);
    }

    /// <summary>Raised after Value actually changed (and the file was written).</summary>
    public event EventHandler? SettingChanged;

    public T Value
    {
        get => value;
        set
        {
            var clamped = Clamp(value);
            if (EqualityComparer<T>.Default.Equals(clamped, this.value)) return;
            this.value = clamped;
            ConfigFile.Save();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public override object? BoxedValue { get => Value; set => Value = (T)value!; }

    /// <summary>Takes a value read from the file; one that does not parse leaves the default.</summary>
    internal void Load(string text)
    {
        // A value that fails to parse is dropped silently in this stub, whereas BepInEx logs a
        // warning before keeping the default.
        try { value = Clamp((T)ConfigFile.Deserialize(text, typeof(T))); }
        catch (Exception exception) when (exception is FormatException or ArgumentException or InvalidCastException or OverflowException) { }
    }

    private T Clamp(T candidate) => Description.AcceptableValues is { } range ? (T)range.Clamp(candidate!) : candidate;
}

public sealed class ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
{
    public string Description { get; } = description;
    public AcceptableValueBase? AcceptableValues { get; } = acceptableValues;
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
    public abstract bool IsValid(object value);
}

/// <summary>
/// This stub does not check its bounds, whereas BepInEx throws when minValue is not below maxValue.
/// </summary>
public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
{
    public T MinValue { get; } = minValue;
    public T MaxValue { get; } = maxValue;

    public override object Clamp(object value)
        => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

    public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
}
