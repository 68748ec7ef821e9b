/*
 * Registers the mod's settings with LethalConfig when that plugin is loaded, then keeps the three
 * device dropdowns in step with the current device lists. TryRegister checks for the plugin and
 * calls Register. Register binds each config entry, adds a matching LethalConfig item, and returns
 * an instance that holds the voice, game and microphone dropdowns. Later calls to UpdateDevices
 * replace each dropdown's options. Through reflection they also re-bind any LethalConfig
 * controller already showing that dropdown, so an open menu shows the new list. A failure at any
 * point only logs a warning and leaves the mod usable without LethalConfig.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using LethalVoiceRouter.Audio;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Key = UnityEngine.InputSystem.Key;

namespace LethalVoiceRouter;

internal sealed class LethalConfigIntegration
{
    /// <summary>
    /// Typed as object so that the class's field declarations do not name LethalConfig types; each
    /// holds the TextDropDownConfigItem built in Register.
    /// </summary>
    private object? deviceDropdown;
    private object? gameDeviceDropdown;
    private object? microphoneDropdown;
    /// <summary>
    /// Set after the first failed refresh, so the warning is written once per instance rather than
    /// on every device update.
    /// </summary>
    private bool refreshWarningLogged;
    private ManualLogSource? logger;

    /// <summary>
    /// Returns null without touching LethalConfig types when the plugin GUID is not loaded. It also
    /// returns null, after a warning, if Register throws for any reason, so callers must treat null
    /// as having no LethalConfig menu.
    /// </summary>
    internal static LethalConfigIntegration? TryRegister(
        ConfigFile config,
        DeviceChoices choices,
        DeviceChoices gameChoices,
        MicrophoneChoices microphoneChoices,
        Action openMenu,
        Action refreshDevices,
        ManualLogSource logger)
    {
        if (!Chainloader.PluginInfos.ContainsKey("ainavt.lc.lethalconfig")) return null;
        try { return Register(config, choices, gameChoices, microphoneChoices, openMenu, refreshDevices, logger); }
        catch { logger.LogWarning("LethalConfig integration failed; use F8 to open settings."); return null; }
    }

    /// <summary>
    /// NoInlining keeps the LethalConfig references in a method the runtime compiles only when it
    /// is called. A missing or incompatible assembly therefore fails inside TryRegister's try block
    /// rather than earlier.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static LethalConfigIntegration Register(
        ConfigFile config,
        DeviceChoices choices,
        DeviceChoices gameChoices,
        MicrophoneChoices microphoneChoices,
        Action openMenu,
        Action refreshDevices,
        ManualLogSource logger)
    {
        var integration = new LethalConfigIntegration { logger = logger };
        // T routes every visible string through UiLocalization, which is told whether
        // LocalizationFont found a font.
        var localization = new UiLocalization(LocalizationFont.Resolve() != null);
        string T(string english) => localization.Text(english);
        LethalConfigManager.SetModDescription(T("Select game and voice outputs and your transmit microphone. Configure mono voice quality and FEC with Clear Voice. Enabling or disabling Clear Voice requires a game restart."));
        // The Clear Voice checkboxes and bitrate slider edit entries owned by ClearVoiceRuntime
        // rather than entries bound here. Only the enable switch is marked as needing a restart.
        var clearVoice = ClearVoiceRuntime.Instance;
        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(clearVoice.Enabled, new BoolCheckBoxOptions
        {
            Name = T("Enable Clear Voice"), Section = T("Clear Voice"), RequiresRestart = true
        }));
        LethalConfigManager.AddConfigItem(new IntSliderConfigItem(clearVoice.BitrateKbps, new IntSliderOptions
        {
            Name = T("Target bitrate (kbps)"), Section = T("Clear Voice"), RequiresRestart = false, Min = 6, Max = 300
        }));
        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(clearVoice.FecEnabled, new BoolCheckBoxOptions
        {
            Name = T("Send / receive FEC"), Section = T("Clear Voice"), RequiresRestart = false
        }));
        var separate = config.Bind("General", "Enabled", true);
        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(separate, new BoolCheckBoxOptions
        {
            Name = T("Separate voice output"), Section = T("General"), RequiresRestart = false
        }));
        var fallback = config.Bind("General", "FallbackToGameOutput", true);
        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(fallback, new BoolCheckBoxOptions
        {
            Name = T("Use game output on voice device errors"), Section = T("General"), RequiresRestart = false
        }));
        var menuKey = config.Bind("General", "MenuKey", Key.F8);
        LethalConfigManager.AddConfigItem(new EnumDropDownConfigItem<Key>(menuKey, new EnumDropDownOptions
        {
            Name = T("Settings shortcut"), Section = T("General"), RequiresRestart = false
        }));
        // The dropdown edits the device's display name. Its options are a snapshot of
        // choices.Labels, which UpdateDevices replaces later.
        var deviceName = config.Bind("Output", "DeviceName", "Default output device");
        var voiceDropdown = new TextDropDownConfigItem(deviceName, new TextDropDownOptions(choices.Labels.ToArray())
        {
            Name = T("Voice output device"), Section = T("Output"), RequiresRestart = false
        });
        integration.deviceDropdown = voiceDropdown;
        LethalConfigManager.AddConfigItem(voiceDropdown);
        // The id entry is still bound so it exists in the config file, but SkipAutoGenFor stops
        // LethalConfig from adding its own editor for it; the visible dropdown works on labels
        // only.
        LethalConfigManager.SkipAutoGenFor(config.Bind("Output", "DeviceId", "default"));
        var gameDeviceName = config.Bind("GameOutput", "DeviceName", "Original game output");
        var gameDropdown = new TextDropDownConfigItem(gameDeviceName, new TextDropDownOptions(gameChoices.Labels.ToArray())
        {
            Name = T("Game output device"), Section = T("Output"), RequiresRestart = false
        });
        integration.gameDeviceDropdown = gameDropdown;
        LethalConfigManager.AddConfigItem(gameDropdown);
        LethalConfigManager.SkipAutoGenFor(config.Bind("GameOutput", "DeviceId", "game"));
        // Defaults to the label for following the game's microphone setting, and the hidden id
        // entry bound below defaults to the matching GameSettingId.
        var microphoneName = config.Bind("Input", "MicrophoneDeviceName", MicrophoneChoices.GameSettingLabel);
        var microphoneDropdown = new TextDropDownConfigItem(microphoneName, new TextDropDownOptions(microphoneChoices.Labels.ToArray())
        {
            Name = T("Transmit microphone"), Section = T("Input"), RequiresRestart = false
        });
        integration.microphoneDropdown = microphoneDropdown;
        LethalConfigManager.AddConfigItem(microphoneDropdown);
        LethalConfigManager.SkipAutoGenFor(config.Bind("Input", "MicrophoneName", MicrophoneChoices.GameSettingId));
        var volume = config.Bind("Output", "VoiceVolume", 1f);
        LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(volume, new FloatSliderOptions
        {
            Name = T("Voice volume multiplier"), Section = T("Output"), RequiresRestart = false, Min = 0f, Max = 2f
        }));
        // The step slider takes its bounds and step from OutputBufferRange, so it offers 20 to 200
        // ms in 10 ms steps.
        var latency = config.Bind("Output", "LatencyMs", 40f);
        LethalConfigManager.AddConfigItem(new FloatStepSliderConfigItem(latency, new FloatStepSliderOptions
        {
            Name = T("Output buffer (ms)"), Section = T("Output"), RequiresRestart = false, Min = OutputBufferRange.Minimum, Max = OutputBufferRange.Maximum, Step = OutputBufferRange.Step
        }));
        var maximumQueueMilliseconds = config.Bind("Output", "MaximumQueueMs", 100);
        LethalConfigManager.AddConfigItem(new IntSliderConfigItem(maximumQueueMilliseconds, new IntSliderOptions
        {
            Name = T("Maximum voice queue (ms)"), Section = T("Output"), RequiresRestart = false, Min = 20, Max = 500
        }));
        // Both buttons just invoke the delegates passed to TryRegister.
        LethalConfigManager.AddConfigItem(new GenericButtonConfigItem(
            T("Output"),
            T("Refresh device lists"),
            T("Discover newly connected output and input devices."),
            T("Refresh"),
            refreshDevices.Invoke));
        LethalConfigManager.AddConfigItem(new GenericButtonConfigItem(
            T("Output"),
            T("Output settings window"),
            T("Open the settings window to view output status and device lists."),
            T("Open settings"),
            openMenu.Invoke));
        return integration;
    }

    /// <summary>
    /// Each dropdown is updated on its own, so a failed open-menu refresh for one does not stop the
    /// others from updating.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void UpdateDevices(DeviceChoices choices, DeviceChoices gameChoices, MicrophoneChoices microphoneChoices)
    {
        UpdateDropdown(deviceDropdown, choices.Labels);
        UpdateDropdown(gameDeviceDropdown, gameChoices.Labels);
        UpdateDropdown(microphoneDropdown, microphoneChoices.Labels);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateDropdown(object? item, IReadOnlyList<string> labels)
    {
        // The pattern check both rejects null and casts back from the object-typed field.
        if (item is not TextDropDownConfigItem dropdown)
        {
            return;
        }

        // An unchanged list returns early, which avoids re-binding open controllers when a refresh
        // finds the same devices in the same order.
        if (dropdown.Values.SequenceEqual(labels))
        {
            return;
        }

        // ToList stores a copy, so later changes to the caller's list cannot alter the dropdown.
        dropdown.Values = labels.ToList();
        try
        {
            RefreshOpenDropdown(dropdown);
        }
        catch
        {
            // Values were already replaced before this point, so a failed refresh affects only the
            // menu that is open now.
            if (!refreshWarningLogged)
            {
                refreshWarningLogged = true;
                logger!.LogWarning("LethalConfig device list refresh failed; reopen settings.");
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RefreshOpenDropdown(object dropdown)
    {
        // The controller type is looked up by name in LethalConfig's assembly because it is not
        // referenced directly. If the type, its BaseConfigItem property or its SetConfigItem
        // method is not found, the method returns without refreshing anything.
        var controllerType = typeof(LethalConfigManager).Assembly.GetType(
            "LethalConfig.MonoBehaviours.Components.TextDropDownController");
        if (controllerType == null)
        {
            return;
        }

        var baseItem = controllerType.GetProperty(
            "BaseConfigItem",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        var setItem = controllerType.GetMethod(
            "SetConfigItem",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (baseItem == null || setItem == null)
        {
            return;
        }

        // The true argument includes inactive objects, so controllers on hidden menu pages are
        // re-bound too. The == on object compares references, so only controllers built for this
        // exact item match, and SetConfigItem is given the same item again so the controller reads
        // its new Values.
        foreach (var controller in UnityEngine.Object.FindObjectsOfType(controllerType, true))
        {
            if (baseItem.GetValue(controller) == dropdown)
            {
                setItem.Invoke(controller, new[] { dropdown });
            }
        }
    }
}
