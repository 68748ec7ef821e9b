// Stand-in for LethalConfig's LethalConfigManager: keeps what a mod registers for the in-game config menu.
using System.Collections.Generic;
using BepInEx.Configuration;
using LethalConfig.ConfigItems;

namespace LethalConfig;

public static class LethalConfigManager
{
    /// <summary>Host side: the text shown above the mod's items.</summary>
    public static string? ModDescription { get; private set; }

    /// <summary>Host side: the registered items, in the order the menu shows them.</summary>
    public static List<BaseConfigItem> Items { get; } = new();

    /// <summary>Host side: entries the menu must not make an item for on its own.</summary>
    public static List<ConfigEntryBase> SkippedEntries { get; } = new();

    public static void SetModDescription(string description) => ModDescription = description;

    public static void AddConfigItem(BaseConfigItem item) => Items.Add(item);

    public static void SkipAutoGenFor(ConfigEntryBase entry) => SkippedEntries.Add(entry);

    /// <summary>Host side: forgets everything, as a new game session would.</summary>
    public static void Clear()
    {
        ModDescription = null;
        Items.Clear();
        SkippedEntries.Clear();
    }
}
