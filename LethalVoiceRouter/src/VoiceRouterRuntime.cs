/*
 * Routes other players' voices and game audio to separately chosen output devices, and picks the
 * transmit microphone. Initialize binds the config entries, builds the shared VoiceRouter and the
 * two output controllers, hooks config, audio and input events, and applies Harmony patches. Each
 * frame, Update polls the keyboard, reapplies the microphone override on the scene's
 * DissonanceComms, rediscovers microphones every two seconds, drives the level meter and logs
 * output state changes. Device settings come in ID and label pairs, and the
 * synchronizingDeviceName flag stops labels written during a refresh from re-entering the name
 * handlers. Shutdown runs once, unhooks what Initialize hooked and disposes the controllers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Dissonance;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using LethalVoiceRouter.Audio;
using Object = UnityEngine.Object;

namespace LethalVoiceRouter
{
/// <summary>
/// The high execution order makes Update and LateUpdate run after scripts with lower order values,
/// so the cursor override in LateUpdate comes after their cursor changes in that phase.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class VoiceRouterRuntime : MonoBehaviour
{
    /// <summary>
    /// Set in Initialize and reset to null in Shutdown, so the handlers that check it for null
    /// become no-ops after shutdown.
    /// </summary>
    internal static VoiceRouter Router { get; private set; } = null!;
    internal static VoiceRouterRuntime Instance { get; private set; } = null!;
    /// <summary>
    /// Per-DissonanceComms record of the microphone name the game had (OriginalName), the name this
    /// runtime wrote (AppliedName) and whether that override is active; ApplyMicrophoneSelection
    /// uses it to hand the game's choice back.
    /// </summary>
    private sealed class MicrophoneSelectionState(string? originalName)
    {
        internal string? OriginalName = originalName;
        internal string? AppliedName;
        internal bool HasOverride;
    }

    private ConfigFile Config = null!;
    private ManualLogSource Logger = null!;
    private ConfigEntry<bool> splitEnabled = null!, fallback = null!;
    private ConfigEntry<string> outputDevice = null!; private ConfigEntry<float> voiceVolume = null!, latency = null!; private ConfigEntry<int> maximumQueue = null!; private ConfigEntry<Key> menuKey = null!;
    private ConfigEntry<string> deviceName = null!, gameDevice = null!, gameDeviceName = null!, microphoneDevice = null!, microphoneDeviceName = null!;
    private LethalConfigIntegration? lethalConfig;
    /// <summary>
    /// True while refresh methods write label entries, so the name-changed handlers skip these
    /// writes instead of turning a label back into an ID.
    /// </summary>
    private bool synchronizingDeviceName;
    /// <summary>
    /// False until the first successful discovery, so the first list is never compared against the
    /// empty starting list and never triggers a capture reset.
    /// </summary>
    private bool microphoneDevicesInitialized;
    private DissonanceComms? microphoneComms;
    private string? microphoneDiscoveryError;
    /// <summary>
    /// Unscaled time of the next periodic microphone discovery; it starts at zero, so the first
    /// Update runs discovery.
    /// </summary>
    private float nextMicrophoneRefresh;
    /// <summary>
    /// Empty placeholder choice sets, used until the first refresh fills them from real devices.
    /// </summary>
    private DeviceChoices deviceChoices = DeviceChoices.Create(Array.Empty<AudioDevice>(), "default", false);
    private DeviceChoices gameDeviceChoices = DeviceChoices.Create(Array.Empty<AudioDevice>(), "game", true);
    private MicrophoneChoices microphoneChoices = MicrophoneChoices.Create(Array.Empty<string>(), MicrophoneChoices.GameSettingId);
    /// <summary>
    /// State is keyed weakly by the comms object, so a new DissonanceComms instance gets fresh
    /// state that captures its own current microphone name.
    /// </summary>
    private readonly ConditionalWeakTable<DissonanceComms, MicrophoneSelectionState> microphoneSelectionStates = new();
    /// <summary>
    /// Pressed state from the previous poll, used for edge detection so a held key toggles only
    /// once.
    /// </summary>
    private bool menuKeyDown, escapeDown;
    /// <summary>
    /// The last device array seen; Update compares references to notice when the controller
    /// publishes a new array.
    /// </summary>
    private AudioDevice[]? lastDevices; private OutputController output = null!;
    private GameOutputController gameOutput = null!;
    /// <summary>
    /// Cursor, EventSystem and player-input values captured when the menu opens and put back when
    /// it closes.
    /// </summary>
    private Harmony harmony = null!; private VoiceRouterMenuView? menuView; private bool menuVisible, shuttingDown; private bool savedCursorVisible; private CursorLockMode savedCursorLock; private PlayerControllerB? menuPlayer; private bool savedLookInput, savedMoveInput; private EventSystem? pausedEventSystem; private bool savedEventSystemEnabled;
    private readonly List<InputAction> suspendedActions = new();
    /// <summary>
    /// The last logged state for each output, so only transitions are logged.
    /// </summary>
    private string? lastOutputLogState, lastGameOutputLogState;
    /// <summary>
    /// Looked up by reflection and may be null; CanPreviewMicrophone reads it to tell whether a
    /// lobby is active.
    /// </summary>
    private static readonly PropertyInfo? CurrentLobbyProperty = typeof(GameNetworkManager).GetProperty("currentLobby");
    private string[] microphoneDevices = Array.Empty<string>();
    private readonly MicrophoneLevelMeter microphoneLevelMeter = new();

    /// <summary>
    /// Binds all config entries and builds the runtime objects before subscribing to any
    /// SettingChanged event, so the initial values and the migration below configure outputs once
    /// without firing handlers.
    /// </summary>
    internal void Initialize(ConfigFile config, ManualLogSource logger)
    {
        Config = config; Logger = logger; Instance = this; const string Section = "General";
        splitEnabled = Config.Bind(Section, "Enabled", true, "Send other players' voices to a separate output device.");
        outputDevice = Config.Bind("Output", "DeviceId", "default", "Select a device in the F8 menu. default uses the Windows default output; selecting a specific device saves its endpoint ID.");
        voiceVolume = Config.Bind("Output", "VoiceVolume", 1f, new ConfigDescription("Additional volume multiplier for separated voice.", new AcceptableValueRange<float>(0f, 2f)));
        latency = Config.Bind("Output", "LatencyMs", 40f, new ConfigDescription("WASAPI output buffer length. Adjust in 10 ms steps; increase it if playback breaks up.", new OutputBufferRange()));
        maximumQueue = Config.Bind("Output", "MaximumQueueMs", 100, new ConfigDescription("Keep only this much queued voice to prevent latency from accumulating.", new AcceptableValueRange<int>(20, 500)));
        fallback = Config.Bind(Section, "FallbackToGameOutput", true, "Use the original game output on device errors or buffer overflow. When false, keep separation enabled and mute voice.");
        menuKey = Config.Bind(Section, "MenuKey", Key.F8, "Key used to open and close game and voice output settings.");
        deviceName = Config.Bind("Output", "DeviceName", "Default output device",
            "Select the voice output by name in LethalConfig. The selected endpoint is also saved in DeviceId.");
        gameDevice = Config.Bind("GameOutput", "DeviceId", "game", "Per-application output for game effects and music. game restores the previous application output policy, default uses the Windows default output, and specific devices use their endpoint IDs.");
        gameDeviceName = Config.Bind("GameOutput", "DeviceName", "Original game output", "Select the game output by name in LethalConfig. The selected endpoint is saved in GameOutput.DeviceId.");
        microphoneDevice = Config.Bind(
            "Input",
            "MicrophoneName",
            MicrophoneChoices.GameSettingId,
            "Follow the game's microphone setting by default. Select another input device to use it as your transmit microphone.");
        microphoneDeviceName = Config.Bind(
            "Input",
            "MicrophoneDeviceName",
            MicrophoneChoices.GameSettingLabel,
            "Select the transmit microphone by name in LethalConfig. The selection is saved in Input.MicrophoneName.");
        // The value is trimmed before comparing, so padded values also migrate; if Resolve throws
        // for any reason, the route falls back to the Windows default.
        if (outputDevice.Value.Trim() == "communications")
        {
            // Migrate the old virtual communications route to an explicit endpoint.
            try { outputDevice.Value = AudioDevices.Resolve("communications").Id; }
            catch { outputDevice.Value = "default"; Logger.LogWarning("Default communications device unavailable; using the Windows default output."); }
        }
        // Built from the current config values; VolumeChanged, FallbackChanged and RoutingChanged
        // keep it in sync afterwards.
        Router = new VoiceRouter { Enabled = splitEnabled.Value, FallbackToGameOutput = fallback.Value, Volume = voiceVolume.Value };
        output = new OutputController(Router);
        // The process id is cast to uint unchecked, and the backup path is the config file path
        // with a suffix appended.
        using (var current = System.Diagnostics.Process.GetCurrentProcess())
            gameOutput = new GameOutputController(unchecked((uint)current.Id), Config.ConfigFilePath + ".game-output-backup");
        // Both outputs are configured from config here, before the handlers below are attached.
        RestartOutput();
        gameOutput.Configure(SelectedGameDeviceId);
        splitEnabled.SettingChanged += RoutingChanged;
        outputDevice.SettingChanged += RoutingChanged;
        latency.SettingChanged += RoutingChanged;
        maximumQueue.SettingChanged += RoutingChanged;
        voiceVolume.SettingChanged += VolumeChanged;
        fallback.SettingChanged += FallbackChanged;
        deviceName.SettingChanged += DeviceNameChanged;
        gameDevice.SettingChanged += GameRoutingChanged;
        gameDeviceName.SettingChanged += GameDeviceNameChanged;
        microphoneDevice.SettingChanged += MicrophoneDeviceChanged;
        microphoneDeviceName.SettingChanged += MicrophoneDeviceNameChanged;
        AudioSettings.OnAudioConfigurationChanged += AudioConfigurationChanged;
        // ReadKeyboard runs both here and from Update; the stored edge state makes the second call
        // in a frame see the key as already down, so one press toggles once.
        InputSystem.onAfterUpdate += ReadKeyboard;
        Application.quitting += Shutdown;
        harmony = new(Plugin.PluginId);
        harmony.PatchAll(typeof(Plugin).Assembly);
        // Attaches to every VoicePlayback already present, including inactive ones because of the
        // true argument.
        foreach (var playback in FindObjectsOfType<Dissonance.Audio.Playback.VoicePlayback>(true)) VoicePlaybackPatch.Attach(playback);
        // lethalConfig is still null here, so these refreshes skip the LethalConfig update and
        // only fill the lists handed to TryRegister.
        RefreshDeviceChoices();
        RefreshMicrophoneDevices();
        lethalConfig = LethalConfigIntegration.TryRegister(Config, deviceChoices, gameDeviceChoices, microphoneChoices, () => ToggleMenu(), () => RequestDeviceRefresh(), Logger);
        Logger.LogInfo($"Lethal Voice Router {Plugin.Version} ready. Press {menuKey.Value} to open settings.");
    }
    /// <summary>
    /// Shared by the enable, device, latency and queue entries: restarts output with the new values
    /// and rebuilds choices so labels match the new ID.
    /// </summary>
    private void RoutingChanged(object? sender, EventArgs args) { if (Router != null) { Router.Enabled = splitEnabled.Value; RestartOutput(); RefreshDeviceChoices(); } }
    private void VolumeChanged(object? sender, EventArgs args) { if (Router != null) Router.Volume = voiceVolume.Value; }
    private void GameRoutingChanged(object? sender, EventArgs args) { gameOutput?.Configure(SelectedGameDeviceId); RefreshDeviceChoices(); }
    private void FallbackChanged(object? sender, EventArgs args) { if (Router != null) Router.FallbackToGameOutput = fallback.Value; }
    private void AudioConfigurationChanged(bool deviceWasChanged) => RestartOutput();
    /// <summary>
    /// A blank device ID becomes "default", and a non-positive Unity sample rate becomes 48000;
    /// during shutdown nothing is restarted.
    /// </summary>
    private void RestartOutput() { if (!shuttingDown) output?.Configure(string.IsNullOrWhiteSpace(outputDevice.Value) ? "default" : outputDevice.Value.Trim(), AudioSettings.outputSampleRate > 0 ? AudioSettings.outputSampleRate : 48000, Latency, maximumQueue.Value); }
    private void Update()
    {
        ClearVoiceRuntime.Instance?.Update();
        ReadKeyboard();
        ApplyMicrophoneSelection();
        // Unscaled time keeps the two-second discovery cadence unaffected by time scale.
        if (Time.unscaledTime >= nextMicrophoneRefresh)
        {
            nextMicrophoneRefresh = Time.unscaledTime + 2f;
            RefreshMicrophoneDevices();
        }

        if (menuVisible)
        {
            // While the menu is open the meter reads the comms capture and may preview the chosen
            // device when CanPreviewMicrophone allows it.
            microphoneLevelMeter.SetCapture(microphoneComms?.MicrophoneCapture);
            microphoneLevelMeter.Update(
                Time.unscaledDeltaTime,
                CanPreviewMicrophone(),
                PreviewMicrophoneDevice,
                microphoneComms?.IsNetworkInitialized == true);
            menuView?.Refresh();
        }
        else
        {
            // With the menu closed the meter still gets Update calls, but with no capture and
            // previewing off.
            microphoneLevelMeter.SetCapture(null);
            microphoneLevelMeter.Update(
                Time.unscaledDeltaTime,
                false,
                null,
                microphoneComms?.IsNetworkInitialized == true);
        }
        // Any new array reference triggers a relabel, even when its devices match the previous
        // array.
        if (output != null && !ReferenceEquals(lastDevices, output.Devices)) { lastDevices = output.Devices; RefreshDeviceChoices(); }
        var status = output?.Status;
        if (status != null)
        {
            // Disabled outranks failed, and failed outranks ready; a null state logs nothing and
            // keeps the last one, so ready, then not ready, then ready again logs "ready" only
            // once.
            var state = !splitEnabled.Value ? "disabled" : status.Failed ? "failed" : status.Ready ? "ready" : null;
            if (state != null && state != lastOutputLogState)
            {
                lastOutputLogState = state;
                if (state == "failed") Logger.LogWarning(fallback.Value ? "Voice output failed; using game output." : "Voice output failed; voice muted.");
                else if (state == "disabled") Logger.LogInfo("Voice separation disabled.");
                else Logger.LogInfo("Voice output ready.");
            }
        }
        var gameStatus = gameOutput?.Status;
        if (gameStatus != null)
        {
            // "original" is recorded but never logged, so going routed, original, routed logs
            // "routed" twice.
            var state = gameStatus.Failed ? "failed" : gameStatus.Ready ? (GameRoutingEnabled ? "routed" : "original") : null;
            if (state != null && state != lastGameOutputLogState)
            {
                lastGameOutputLogState = state;
                if (state == "failed") Logger.LogWarning("Game output routing failed; retrying.");
                else if (state == "routed") Logger.LogInfo("Game output routing ready.");
            }
        }
    }
    /// <summary>
    /// Edge-triggered: the menu key toggles on press, and Escape only closes an open menu. With no
    /// keyboard or Key.None the hotkey is treated as released. If both keys go down in the same
    /// poll, the menu key wins.
    /// </summary>
    private void ReadKeyboard()
    {
        if (shuttingDown) return;
        var keyboard = Keyboard.current;
        var menuKeyDownNow = keyboard != null && menuKey.Value != Key.None && keyboard[menuKey.Value].isPressed;
        var escapeDownNow = keyboard != null && keyboard.escapeKey.isPressed;
        if (menuKeyDownNow && !menuKeyDown) ToggleMenu();
        else if (menuVisible && escapeDownNow && !escapeDown) CloseMenu();
        menuKeyDown = menuKeyDownNow;
        escapeDown = escapeDownNow;
    }
    /// <summary>
    /// Maps a label chosen in LethalConfig to its endpoint ID; unknown labels leave the ID
    /// unchanged.
    /// </summary>
    private void DeviceNameChanged(object? sender, EventArgs args)
    {
        if (!synchronizingDeviceName && deviceChoices.TryGetDeviceId(deviceName.Value, out var id)) outputDevice.Value = id;
    }
    private void GameDeviceNameChanged(object? sender, EventArgs args)
    {
        if (!synchronizingDeviceName && gameDeviceChoices.TryGetDeviceId(gameDeviceName.Value, out var id)) gameDevice.Value = id;
    }
    /// <summary>
    /// Relabels and applies the new microphone at once rather than waiting for the next Update.
    /// </summary>
    private void MicrophoneDeviceChanged(object? sender, EventArgs args)
    {
        RefreshMicrophoneChoices();
        ApplyMicrophoneSelection();
    }
    private void MicrophoneDeviceNameChanged(object? sender, EventArgs args)
    {
        if (!synchronizingDeviceName &&
            microphoneChoices.TryGetDeviceId(microphoneDeviceName.Value, out var id))
        {
            microphoneDevice.Value = id;
        }
    }
    /// <summary>
    /// Rescans output devices, rebuilds output choices, resets the meter preview and rediscovers
    /// microphones with a forced capture reset.
    /// </summary>
    private void RequestDeviceRefresh()
    {
        output?.RefreshDevices();
        RefreshDeviceChoices();
        microphoneLevelMeter.ResetPreview(microphoneComms?.IsNetworkInitialized == true);
        RefreshMicrophoneDevices(resetCapture: true);
    }
    /// <summary>
    /// Prefers Dissonance's device list and falls back to Unity's Microphone.devices when that is
    /// empty; blank names are dropped and duplicates removed with ordinal comparison. It then
    /// checks whether the selected device appeared or disappeared since the last list.
    /// </summary>
    private void RefreshMicrophoneDevices(bool resetCapture = false)
    {
        try
        {
            var discoveredDevices = new List<string>();
            var comms = microphoneComms;
            if (comms == null)
                comms = FindObjectOfType<DissonanceComms>();
            if (comms != null)
            {
                microphoneComms = comms;
                comms.GetMicrophoneDevices(discoveredDevices);
            }

            // Also covers the case where no DissonanceComms is in the scene yet.
            if (discoveredDevices.Count == 0)
                discoveredDevices.AddRange(Microphone.devices);

            var normalized = discoveredDevices
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            var selectedId = SelectedMicrophoneDeviceId;
            var wasAvailable = microphoneDevices.Contains(selectedId, StringComparer.Ordinal);
            var isAvailable = normalized.Contains(selectedId, StringComparer.Ordinal);

            // Avoid resetting native capture on transient empty discovery frames.
            // Reset only for manual refresh or actual device-list changes.
            if (resetCapture)
            {
                comms?.ResetMicrophoneCapture();
            }
            else if (microphoneDevicesInitialized && selectedId != MicrophoneChoices.GameSettingId && wasAvailable != isAvailable)
            {
                comms?.ResetMicrophoneCapture();
            }

            microphoneDevices = normalized;
            microphoneDevicesInitialized = true;
            microphoneDiscoveryError = null;
        }
        catch (Exception exception)
        {
            var exceptionMessage = $"Microphone device discovery failed: {AudioError.Describe(exception)}";
            if (microphoneDiscoveryError == null)
                Logger.LogWarning("Microphone device discovery failed.");
            microphoneDiscoveryError = exceptionMessage;
            return;
        }
        RefreshMicrophoneChoices();
    }
    /// <summary>
    /// Rebuilds the microphone choices, writes the matching label under the sync guard, and pushes
    /// all three lists to LethalConfig.
    /// </summary>
    private void RefreshMicrophoneChoices()
    {
        microphoneChoices = MicrophoneChoices.Create(microphoneDevices, SelectedMicrophoneDeviceId);
        synchronizingDeviceName = true;
        try
        {
            var label = microphoneChoices.GetLabel(SelectedMicrophoneDeviceId);
            if (microphoneDeviceName.Value != label) microphoneDeviceName.Value = label;
        }
        finally { synchronizingDeviceName = false; }
        lethalConfig?.UpdateDevices(deviceChoices, gameDeviceChoices, microphoneChoices);
    }
    /// <summary>
    /// Runs every frame. The first time it meets a comms object, it records that object's current
    /// microphone name as the game's original.
    /// </summary>
    private void ApplyMicrophoneSelection()
    {
        if (microphoneComms == null)
            microphoneComms = FindObjectOfType<DissonanceComms>();
        var comms = microphoneComms;
        if (comms == null) return;
        var state = microphoneSelectionStates.GetValue(
            comms,
            _ => new MicrophoneSelectionState(comms.MicrophoneName));

        var selected = SelectedMicrophoneDeviceId;
        // Following the game: if our override is active and the comms still holds our name, the
        // original is restored; if the game changed it since, the game's value is left as is.
        // Without an override, the current name is tracked as the original.
        if (selected == MicrophoneChoices.GameSettingId)
        {
            if (state.HasOverride && comms.MicrophoneName == state.AppliedName)
            {
                comms.MicrophoneName = state.OriginalName;
            }
            else if (!state.HasOverride)
            {
                state.OriginalName = comms.MicrophoneName;
            }

            state.HasOverride = false;
            return;
        }

        // A name differing from what we applied means the game changed it. Example: we applied
        // "USB Mic", the game sets "Headset", so OriginalName becomes "Headset" and "USB Mic" is
        // put back.
        if (state.HasOverride && comms.MicrophoneName != state.AppliedName)
            state.OriginalName = comms.MicrophoneName;

        // Assigning only on a difference avoids writing the same name every frame.
        if (comms.MicrophoneName != selected)
            comms.MicrophoneName = selected;

        state.AppliedName = selected;
        state.HasOverride = true;
    }
    /// <summary>
    /// No preview while Dissonance's network is running. Without a network manager, preview is
    /// allowed. Otherwise it is allowed when the reflected lobby reads null, which includes the
    /// property being missing. If reading it throws, it falls back to whether the game has not
    /// started.
    /// </summary>
    private bool CanPreviewMicrophone()
    {
        if (microphoneComms?.IsNetworkInitialized == true)
            return false;

        var manager = GameNetworkManager.Instance;
        if (manager == null)
            return true;

        try
        {
            return CurrentLobbyProperty?.GetValue(manager) == null;
        }
        catch
        {
            return !manager.gameHasStarted;
        }
    }
    /// <summary>
    /// The explicit selection, or else the game's comms microphone name; a blank name gives null.
    /// </summary>
    private string? PreviewMicrophoneDevice
    {
        get
        {
            if (SelectedMicrophoneDeviceId != MicrophoneChoices.GameSettingId)
                return SelectedMicrophoneDeviceId;

            var gameSelected = microphoneComms?.MicrophoneName;
            return string.IsNullOrWhiteSpace(gameSelected) ? null : gameSelected;
        }
    }
    /// <summary>
    /// Both output choice lists are built from the same device array, and both labels are written
    /// under the sync guard.
    /// </summary>
    private void RefreshDeviceChoices()
    {
        deviceChoices = DeviceChoices.Create(output?.Devices ?? Array.Empty<AudioDevice>(), outputDevice.Value, false);
        gameDeviceChoices = DeviceChoices.Create(output?.Devices ?? Array.Empty<AudioDevice>(), SelectedGameDeviceId, true);
        var label = deviceChoices.GetLabel(outputDevice.Value);
        var gameLabel = gameDeviceChoices.GetLabel(SelectedGameDeviceId);
        synchronizingDeviceName = true;
        try { if (deviceName.Value != label) deviceName.Value = label; if (gameDeviceName.Value != gameLabel) gameDeviceName.Value = gameLabel; }
        finally { synchronizingDeviceName = false; }
        lethalConfig?.UpdateDevices(deviceChoices, gameDeviceChoices, microphoneChoices);
    }
    /// <summary>
    /// Unlocks and shows the cursor every frame the menu is open, overriding changes made earlier
    /// in the frame.
    /// </summary>
    private void LateUpdate() { if (menuVisible) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; } }
    /// <summary>
    /// The view is created lazily; if creation throws, the error is logged and no input or cursor
    /// state is touched. Opening saves the cursor, disables the current EventSystem, freezes the
    /// local player's look and move, and disables the listed game actions.
    /// </summary>
    internal void ToggleMenu()
    {
        if (menuVisible) { CloseMenu(); return; }
        try { menuView ??= new VoiceRouterMenuView(transform, this); }
        catch (Exception exception) { Logger.LogError($"Could not create the settings menu ({exception.GetType().Name})."); return; }
        savedCursorLock = Cursor.lockState; savedCursorVisible = Cursor.visible;
        pausedEventSystem = EventSystem.current;
        if (pausedEventSystem != null) { savedEventSystemEnabled = pausedEventSystem.enabled; pausedEventSystem.enabled = false; }
        // Unity's == null check is used here, so a destroyed manager counts as absent.
        menuPlayer = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
        if (menuPlayer != null) { savedLookInput = menuPlayer.disableLookInput; savedMoveInput = menuPlayer.disableMoveInput; menuPlayer.disableLookInput = true; menuPlayer.disableMoveInput = true; }
        var actions = InputSystem.actions;
        if (actions != null) foreach (var actionName in new[] { "Interact", "ActivateItem", "ItemSecondaryUse", "ItemTertiaryUse", "Discard", "SwitchItem", "UseUtilitySlot", "Jump", "Crouch", "InspectItem", "OpenMenu" })
        {
            var action = actions.FindAction(actionName, false);
            // Only actions that were enabled are recorded, so CloseMenu re-enables just those.
            if (action?.enabled == true) { suspendedActions.Add(action); action.Disable(); }
        }
        menuVisible = true; menuView.Show(); output?.RefreshDevices(); RefreshMicrophoneDevices();
    }
    /// <summary>
    /// Does nothing when the menu is closed, so Shutdown can call it unconditionally. Otherwise it
    /// restores what ToggleMenu saved.
    /// </summary>
    internal void CloseMenu()
    {
        if (!menuVisible) return;
        menuVisible = false; menuView?.Hide();
        if (pausedEventSystem != null) pausedEventSystem.enabled = savedEventSystemEnabled;
        pausedEventSystem = null;
        foreach (var action in suspendedActions) action.Enable();
        suspendedActions.Clear();
        if (menuPlayer != null) { menuPlayer.disableLookInput = savedLookInput; menuPlayer.disableMoveInput = savedMoveInput; }
        // If the game's quick menu is open, the cursor stays unlocked and visible instead of
        // taking the saved state.
        bool quickMenuOpen = menuPlayer != null && menuPlayer.quickMenuManager != null && menuPlayer.quickMenuManager.isMenuOpen;
        Cursor.lockState = quickMenuOpen ? CursorLockMode.None : savedCursorLock;
        Cursor.visible = quickMenuOpen || savedCursorVisible;
        menuPlayer = null;
    }

    internal AudioDevice[] Devices => output?.Devices ?? Array.Empty<AudioDevice>();
    internal AudioDevice? DefaultOutputDevice => output?.DefaultOutputDevice;
    internal string[] MicrophoneDevices => microphoneDevices;
    /// <summary>
    /// A blank entry means following the game's microphone setting.
    /// </summary>
    internal string SelectedMicrophoneDeviceId
    {
        get => string.IsNullOrWhiteSpace(microphoneDevice.Value) ? MicrophoneChoices.GameSettingId : microphoneDevice.Value;
        set => microphoneDevice.Value = value;
    }
    internal string ActiveMicrophoneDeviceName => microphoneLevelMeter.Device;
    internal bool MicrophoneCaptureRecording => microphoneLevelMeter.IsRecording;
    internal bool MicrophonePreviewFailed => microphoneLevelMeter.PreviewFailed;
    internal float MicrophoneInputLevel => microphoneLevelMeter.Level;
    internal string? MicrophoneDiscoveryError => microphoneDiscoveryError;
    internal string SelectedDeviceId { get => outputDevice.Value; set => outputDevice.Value = value; }
    /// <summary>
    /// A blank entry becomes "game" and values are trimmed; GameRoutingEnabled is false only for
    /// "game".
    /// </summary>
    internal string SelectedGameDeviceId { get => string.IsNullOrWhiteSpace(gameDevice.Value) ? "game" : gameDevice.Value.Trim(); set => gameDevice.Value = value; }
    internal bool GameRoutingEnabled => SelectedGameDeviceId != "game";
    internal bool SplitEnabled { get => splitEnabled.Value; set => splitEnabled.Value = value; }
    internal bool FallbackEnabled { get => fallback.Value; set => fallback.Value = value; }
    internal float VoiceVolume { get => voiceVolume.Value; set => voiceVolume.Value = value; }
    /// <summary>
    /// The cast truncates, e.g. 45.7 ms becomes 45.
    /// </summary>
    internal int Latency { get => (int)latency.Value; set => latency.Value = value; }
    internal string MenuKeyName => menuKey.Value.ToString();
    internal string StatusMessage => output?.Status.Message ?? "Preparing voice output";
    internal bool OutputReady => output?.Status.Ready ?? false;
    internal bool GameOutputReady => gameOutput?.Status.Ready ?? false;
    internal string GameStatusMessage => gameOutput?.Status.Message ?? "Preparing game output";
    internal string? DiscoveryError => output?.DiscoveryError;
    internal void RefreshMenuDevices() => RequestDeviceRefresh();
    internal void RefreshMenuMicrophones()
    {
        microphoneLevelMeter.ResetPreview(microphoneComms?.IsNetworkInitialized == true);
        RefreshMicrophoneDevices(resetCapture: true);
    }
    internal ClearVoiceRuntime? ClearVoice => ClearVoiceRuntime.Instance;
    /// <summary>
    /// Both Unity callbacks and Application.quitting lead here; the shuttingDown flag makes repeat
    /// calls return at once.
    /// </summary>
    private void OnApplicationQuit() => Shutdown();
    private void OnDestroy() => Shutdown();

    /// <summary>
    /// Setting the flag first makes RestartOutput and ReadKeyboard no-ops. The menu closes first so
    /// game input and cursor are restored, then handlers are unhooked before the controllers are
    /// disposed and the statics cleared.
    /// </summary>
    private void Shutdown()
    {
        if (shuttingDown) return;
        shuttingDown = true;
        CloseMenu(); microphoneLevelMeter.Dispose(microphoneComms?.IsNetworkInitialized == true); AudioSettings.OnAudioConfigurationChanged -= AudioConfigurationChanged; splitEnabled.SettingChanged -= RoutingChanged; outputDevice.SettingChanged -= RoutingChanged; latency.SettingChanged -= RoutingChanged; maximumQueue.SettingChanged -= RoutingChanged; voiceVolume.SettingChanged -= VolumeChanged; fallback.SettingChanged -= FallbackChanged; deviceName.SettingChanged -= DeviceNameChanged;
        gameDevice.SettingChanged -= GameRoutingChanged; gameDeviceName.SettingChanged -= GameDeviceNameChanged;
        microphoneDevice.SettingChanged -= MicrophoneDeviceChanged; microphoneDeviceName.SettingChanged -= MicrophoneDeviceNameChanged;
        InputSystem.onAfterUpdate -= ReadKeyboard;
        Application.quitting -= Shutdown;
        if (Router != null) Router.Enabled = false;
        gameOutput?.Dispose();
        // The restore error is checked after Dispose, since that is where the game output restore
        // runs.
        if (gameOutput?.RestoreError is not null) Logger.LogWarning("Game output restore failed; retrying on next launch.");
        output?.Dispose(); harmony?.UnpatchSelf(); Router = null!; Instance = null!; microphoneComms = null;
        menuView?.Dispose();
    }
}
}
