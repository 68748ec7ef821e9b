// Stand-in for LethalConfig's config items: menu controls bound to BepInEx config entries, and buttons.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using LethalConfig.ConfigItems.Options;

namespace LethalConfig.ConfigItems;

public abstract class BaseConfigItem
{
    // Options left unset fall back to the entry's own section, key and description.
    protected BaseConfigItem(ConfigEntryBase entry, BaseOptions options)
        : this(options.Section ?? entry.Definition.Section, options.Name ?? entry.Definition.Key, entry.Description.Description, options.RequiresRestart)
    {
        BaseConfigEntry = entry;
        Options = options;
    }

    protected BaseConfigItem(string section, string name, string description, bool requiresRestart)
    {
        Section = section;
        Name = name;
        Description = description;
        RequiresRestart = requiresRestart;
    }

    public string Section { get; }
    public string Name { get; }
    public string Description { get; }
    public bool RequiresRestart { get; }
    /// <summary>The entry the item edits; null for a button.</summary>
    public ConfigEntryBase? BaseConfigEntry { get; }
    public BaseOptions? Options { get; }
}

public abstract class BaseValueConfigItem<T>(ConfigEntry<T> entry, BaseOptions options) : BaseConfigItem(entry, options)
{
    public ConfigEntry<T> Entry { get; } = entry;

    /// <summary>Setting it is the player changing the control: the entry takes the value at once.</summary>
    public T CurrentValue { get => Entry.Value; set => Entry.Value = value; }
}

public sealed class BoolCheckBoxConfigItem(ConfigEntry<bool> entry, BoolCheckBoxOptions options) : BaseValueConfigItem<bool>(entry, options);

public sealed class IntSliderConfigItem(ConfigEntry<int> entry, IntSliderOptions options) : BaseValueConfigItem<int>(entry, options);

public sealed class FloatSliderConfigItem(ConfigEntry<float> entry, FloatSliderOptions options) : BaseValueConfigItem<float>(entry, options);

public sealed class FloatStepSliderConfigItem(ConfigEntry<float> entry, FloatStepSliderOptions options) : BaseValueConfigItem<float>(entry, options);

public sealed class EnumDropDownConfigItem<T>(ConfigEntry<T> entry, EnumDropDownOptions options) : BaseValueConfigItem<T>(entry, options) where T : Enum;

public sealed class TextDropDownConfigItem(ConfigEntry<string> entry, TextDropDownOptions options) : BaseValueConfigItem<string>(entry, options)
{
    /// <summary>The labels the drop-down offers; a mod may replace them after registering.</summary>
    public List<string> Values { get; set; } = options.Values.ToList();
}

public sealed class GenericButtonConfigItem(string section, string name, string description, string buttonText, Action buttonAction)
    : BaseConfigItem(section, name, description, false)
{
    public string ButtonText { get; } = buttonText;

    /// <summary>Host side: the player clicking the button.</summary>
    public void Press() => buttonAction();
}
