// Stand-in for LethalConfig's TextDropDownController: the menu's drop-down control showing one TextDropDownConfigItem.
using System.Collections.Generic;
using LethalConfig.ConfigItems;
using UnityEngine;

namespace LethalConfig.MonoBehaviours.Components;

public sealed class TextDropDownController : MonoBehaviour
{
    public BaseConfigItem? BaseConfigItem { get; private set; }

    /// <summary>Host side: the options the drop-down shows when opened.</summary>
    public List<string> Options { get; } = new();

    /// <summary>Shows the item and redraws its options from its current Values.</summary>
    public void SetConfigItem(TextDropDownConfigItem item)
    {
        BaseConfigItem = item;
        Options.Clear();
        Options.AddRange(item.Values);
    }
}
