/*
 * Builds a full-screen, three-page settings overlay for audio routing, entirely in code, and keeps
 * it in step with a VoiceRouterRuntime. The pages are output devices, microphone input and Clear
 * Voice. The constructor creates every widget once while the root is hidden, then calls SelectPage
 * and Refresh. Widget clicks write into the runtime, play a sound and call Refresh. Refresh reads
 * the runtime back into labels, checkboxes and sliders, and rebuilds the scrollable device and
 * microphone lists only when a signature string built from the runtime's lists changes. Dispose
 * destroys the root, the added AudioSource and the copied font.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LethalVoiceRouter.Audio;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;
using Object = UnityEngine.Object;

namespace LethalVoiceRouter;

/// <summary>
/// As a plain class rather than a MonoBehaviour, it has no Update of its own. Live values such as
/// the microphone level or the encoder bitrate only change on screen when Refresh runs.
/// </summary>
sealed class VoiceRouterMenuView : IDisposable
{
    /// <summary>
    /// The accent colour for button labels, value readouts, ON states, the level meter and a
    /// healthy Clear Voice status.
    /// </summary>
    private static readonly Color Orange = new(1f, 0.5647059f, 0f, 1f);
    /// <summary>
    /// An alias of Orange, so section headings share the accent colour. Giving headings their own
    /// colour means replacing this alias.
    /// </summary>
    private static readonly Color Heading = Orange;
    private static readonly Color Muted = new(0.82f, 0.82f, 0.82f, 1f);
    private static readonly Color SectionFrame = new(0.62f, 0.62f, 0.62f, 1f);
    /// <summary>
    /// Used for the Clear Voice status when the runtime reports a Failure, and for the output
    /// explanation when device discovery failed.
    /// </summary>
    private static readonly Color Failure = new(0.94f, 0.32f, 0.3f, 1f);
    private readonly VoiceRouterRuntime runtime;
    private readonly GameObject root;
    private readonly EventSystem eventSystem;
    private readonly TMP_FontAsset font;
    private readonly UiLocalization localization;
    private readonly Sprite frameSprite;
    private readonly Sprite checkedSprite;
    private readonly AudioSource audio;
    private readonly TextMeshProUGUI status;
    private readonly TextMeshProUGUI gameStatus;
    private readonly TextMeshProUGUI explanation;
    private readonly TextMeshProUGUI title;
    private readonly TextMeshProUGUI voiceDeviceHint;
    private readonly TextMeshProUGUI volumeValue;
    private readonly TextMeshProUGUI latencyValue;
    private readonly TextMeshProUGUI shortcut;
    private readonly TextMeshProUGUI microphoneStatus;
    private readonly TextMeshProUGUI microphoneLevelStatus;
    private readonly RectTransform microphoneLevelFill;
    private readonly Slider volumeSlider;
    private readonly Slider latencySlider;
    private readonly Image splitCheck;
    private readonly TextMeshProUGUI splitState;
    private readonly Image fallbackCheck;
    private readonly TextMeshProUGUI fallbackState;
    private readonly RectTransform deviceContent;
    private readonly CanvasGroup voiceDeviceGroup;
    private readonly RectTransform gameDeviceContent;
    private readonly RectTransform microphoneContent;
    private readonly Button closeButton;
    private readonly GameObject outputPage;
    private readonly GameObject inputPage;
    private readonly GameObject clearVoicePage;
    private readonly NativeMenuButton outputTab;
    private readonly NativeMenuButton inputTab;
    private readonly NativeMenuButton clearVoiceTab;
    private readonly Image clearVoiceCheck;
    private readonly TextMeshProUGUI clearVoiceToggleState;
    private readonly Image fecCheck;
    private readonly TextMeshProUGUI fecToggleState;
    private readonly Slider bitrateSlider;
    private readonly TextMeshProUGUI bitrateValue;
    private readonly TextMeshProUGUI clearVoiceStatus;
    private readonly TextMeshProUGUI clearVoiceApplied;
    private readonly TextMeshProUGUI clearVoiceDetails;
    /// <summary>
    /// The last selected ids applied to the row highlights. Refresh compares them with the runtime
    /// and re-highlights only on a difference. A list rebuild sets them to null so the new rows are
    /// highlighted on the same pass.
    /// </summary>
    private string selectedDevice;
    private string selectedGameDevice;
    private string selectedMicrophoneDevice;
    /// <summary>
    /// Each entry pairs a device id with its row and checkbox, so Refresh can move the highlight
    /// without rebuilding the list.
    /// </summary>
    private readonly List<(string Id, NativeMenuButton Row, Image Check)> deviceRows = new();
    private readonly List<(string Id, NativeMenuButton Row, Image Check)> gameDeviceRows = new();
    private readonly List<(string Name, NativeMenuButton Row, Image Check)> microphoneRows = new();
    /// <summary>
    /// Starts empty. A built signature always contains line breaks, so the first Refresh never
    /// matches it; the row-count check also forces that first build.
    /// </summary>
    private string deviceSignature = "";
    private string microphoneSignature = "";
    /// <summary>
    /// Remembered so Show reopens the page that was open when the menu was hidden.
    /// </summary>
    private int selectedPage;
    /// <summary>
    /// Makes Dispose run its teardown at most once.
    /// </summary>
    private bool disposed;

    internal VoiceRouterMenuView(Transform parent, VoiceRouterRuntime runtime)
    {
        this.runtime = runtime;
        // Searches every loaded sprite by name. Either lookup can yield null. Without frameSprite,
        // ThinBorder returns early and SetCheck disables the box image. Without checkedSprite,
        // checked boxes show the orange X mark instead.
        var sprites = Resources.FindObjectsOfTypeAll<Sprite>();
        frameSprite = sprites.FirstOrDefault(sprite => sprite.name == "DialogueBoxSimple");
        checkedSprite = sprites.FirstOrDefault(sprite => sprite.name == "DialogueBoxSimple 1");
        var localizationFont = LocalizationFont.Resolve();
        // The localization is told only whether a localization font was found.
        localization = new(localizationFont != null);
        // Font priority: the localization font, then a game font found by name, then TextMeshPro's
        // default asset.
        var defaultFont = localizationFont
            ?? Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault(candidate => candidate.name == "3270-Regular SDF")
            ?? TMP_Settings.defaultFontAsset;
        // Works on a copy of the chosen font, which Dispose later destroys, rather than on the
        // shared asset.
        font = Object.Instantiate(defaultFont);
        // Gives the copy its own list holding the same fallbacks, or an empty list when the source
        // has none. Later edits to this list therefore do not reach the source asset's list.
        font.fallbackFontAssetTable = new(defaultFont.fallbackFontAssetTable ?? new List<TMP_FontAsset>());

        root = new("LethalVoiceRouter.Menu", typeof(RectTransform));
        // The root starts inactive and stays hidden until Show.
        root.SetActive(false);
        root.transform.SetParent(parent, false);
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // 32767 is the largest sorting order a canvas accepts, so this overlay sorts above any
        // canvas with a lower order.
        canvas.sortingOrder = 32767;
        var scaler = root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Every x, y, width and height in this class is in this 1280 by 720 reference space.
        // Expand scales the canvas so the whole reference area stays on screen at any aspect
        // ratio.
        scaler.referenceResolution = new(1280, 720);
        scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
        root.AddComponent<GraphicRaycaster>();

        // The AudioSource sits on the parent rather than under the root, so Dispose destroys it
        // separately. A spatial blend of 0 plays it as flat 2D sound, and ignoreListenerPause lets
        // it play while the audio listener is paused.
        audio = parent.gameObject.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.spatialBlend = 0;
        audio.ignoreListenerPause = true;
        // The menu brings its own EventSystem under the root. It therefore exists only while the
        // menu is shown, and AssignDefaultActions gives it the standard pointer and navigation
        // bindings.
        var inputObject = new GameObject("MenuInput", typeof(EventSystem), typeof(InputSystemUIInputModule));
        inputObject.transform.SetParent(root.transform, false);
        eventSystem = inputObject.GetComponent<EventSystem>();
        inputObject.GetComponent<InputSystemUIInputModule>().AssignDefaultActions();

        // The backdrop is a raycast-target image stretched over the screen at 96% black, so clicks
        // outside the panel stop here instead of reaching what lies behind.
        var backdrop = Rect(root.transform, "Backdrop", 0, 0, 0, 0);
        Stretch(backdrop);
        Fill(backdrop, new(0, 0, 0, 0.96f));

        // Rect anchors to the top-left, so anchors and pivot are reset to the centre to place the
        // 1180 by 570 panel in the middle of the screen.
        var panel = Rect(root.transform, "SettingsPanel", 0, 0, 1180, 570);
        panel.anchorMin = panel.anchorMax = panel.pivot = new(0.5f, 0.5f);
        panel.anchoredPosition = Vector2.zero;
        Fill(panel, Color.black);
        Frame(panel);
        title = Text(panel, "Title", "LETHAL VOICE ROUTER", 28, 17, 600, 36, 28, Color.white, TextAlignmentOptions.MidlineLeft);
        shortcut = Text(panel, "Shortcut", "", 438, 22, 704, 28, 16, Orange, TextAlignmentOptions.MidlineLeft);
        // The indices 0, 1 and 2 passed here must match the page tests in SelectPage.
        outputTab = ActionButton(panel, "OutputTabButton", "> Output", 28, 61, 220, () => SelectPage(0)).GetComponent<NativeMenuButton>();
        inputTab = ActionButton(panel, "InputTabButton", "> Microphone Input", 268, 61, 220, () => SelectPage(1)).GetComponent<NativeMenuButton>();
        clearVoiceTab = ActionButton(panel, "ClearVoiceTabButton", "> Clear Voice", 508, 61, 280, () => SelectPage(2)).GetComponent<NativeMenuButton>();

        // The output page starts 42 units below the panel top, so the y values of its children are
        // measured from there.
        var outputTabRect = Rect(panel, "OutputTab", 0, 42, 1180, 520);
        outputPage = outputTabRect.gameObject;
        gameStatus = Text(outputTabRect, "GameOutputStatus", "", 29, 348, 1122, 24, 14, Muted, TextAlignmentOptions.MidlineLeft);
        status = Text(outputTabRect, "OutputStatus", "", 29, 372, 1122, 24, 14, Muted, TextAlignmentOptions.MidlineLeft);

        var gameDevices = Rect(outputTabRect, "GameOutputDevices", 28, 66, 376, 274);
        Frame(gameDevices, SectionFrame);
        Text(gameDevices, "Heading", "GAME OUTPUT DEVICE", 14, 8, 347, 28, 18, Heading, TextAlignmentOptions.MidlineLeft);
        gameDeviceContent = DeviceList(gameDevices);

        var devices = Rect(outputTabRect, "OutputDevices", 428, 66, 376, 274);
        Frame(devices, SectionFrame);
        Text(devices, "Heading", "VOICE OUTPUT DEVICE", 14, 8, 347, 28, 18, Heading, TextAlignmentOptions.MidlineLeft);
        // The hint gets its own CanvasGroup that ignores parent groups. It therefore stays fully
        // opaque and readable when Refresh dims the voice-device section to 0.5 and makes it
        // non-interactive.
        voiceDeviceHint = Text(devices, "VoiceDeviceHint", "", 14, 38, 347, 22, 13, Muted, TextAlignmentOptions.MidlineLeft);
        voiceDeviceHint.enableWordWrapping = true;
        voiceDeviceHint.gameObject.AddComponent<CanvasGroup>().ignoreParentGroups = true;
        // This list starts at 62 with a height of 197, not the default 44 and 215, leaving room
        // for the hint above it.
        deviceContent = DeviceList(devices, 62, 197);
        voiceDeviceGroup = devices.gameObject.AddComponent<CanvasGroup>();

        var settings = Rect(outputTabRect, "OutputSettings", 828, 66, 324, 274);
        Frame(settings, SectionFrame);
        Text(settings, "Heading", "AUDIO SETTINGS", 14, 8, 296, 28, 18, Heading, TextAlignmentOptions.MidlineLeft);
        // The click handler only flips the runtime flag; the wrapper inside Toggle plays the sound
        // and then calls Refresh.
        splitCheck = Toggle(settings, "SplitEnabled", "Separate voice", 44, out splitState, () => runtime.SplitEnabled = !runtime.SplitEnabled);
        Text(settings, "VolumeLabel", "Voice volume:", 15, 88, 190, 24, 15, Color.white);
        volumeValue = Text(settings, "VolumeValue", "", 215, 88, 94, 24, 15, Orange, TextAlignmentOptions.MidlineRight);
        // The range 0 to 2 is continuous, and each value is rounded to hundredths before it is
        // stored: 1.237 becomes 1.24, which Refresh shows as 124%.
        volumeSlider = Slider(settings, "VoiceVolume", 15, 122, 292, 0, 2, false, value => runtime.VoiceVolume = Mathf.Round(value * 100) / 100);
        Text(settings, "VolumeMinimum", "0%", 15, 141, 60, 14, 11, Muted);
        Text(settings, "VolumeMaximum", "200%", 247, 141, 60, 14, 11, Muted, TextAlignmentOptions.MidlineRight);
        Text(settings, "LatencyLabel", "Output buffer:", 15, 161, 190, 24, 15, Color.white);
        latencyValue = Text(settings, "LatencyValue", "", 209, 161, 100, 24, 15, Orange, TextAlignmentOptions.MidlineRight);
        // Whole-number steps 2 to 20 are stored as milliseconds by multiplying by 10, so step 5 is
        // 50 ms. Refresh divides by 10 to place the handle back on its step.
        latencySlider = Slider(settings, "OutputLatency", 15, 195, 292, 2, 20, true, value => runtime.Latency = Mathf.RoundToInt(value) * 10);
        foreach (var tick in new[] { 20, 50, 100, 150, 200 })
        {
            // Maps milliseconds onto the 274-unit inner track that begins 9 units in (292 minus 18
            // for the handle). For example, 20 gives 9, 200 gives 283 and 50 gives about 54.7.
            var x = 9 + 274 * (tick - 20) / 180f;
            Fill(Rect(latencySlider.transform, $"MajorTick_{tick}", x - 0.5f, 15, 1, 5), Muted, false);
            Text(latencySlider.transform, $"TickLabel_{tick}", tick.ToString(), x - 18, 20, 36, 13, 10, Muted, TextAlignmentOptions.Center);
        }
        // The ticks and labels were added after Slider built the handle, so they would draw over
        // it. Moving the handle area last puts the handle back on top.
        latencySlider.handleRect.parent.SetAsLastSibling();
        // Font size 13 instead of 15 so the longer label fits in the label area of the toggle.
        fallbackCheck = Toggle(settings, "FallbackEnabled", "Voice error: use game output", 228, out fallbackState, () => runtime.FallbackEnabled = !runtime.FallbackEnabled, 13);

        explanation = Text(outputTabRect, "Explanation", "", 29, 410, 1121, 40, 14, Muted);
        explanation.enableWordWrapping = true;
        // ActionButton does not call Refresh, so the rebuilt list appears on the next Refresh
        // after the runtime reloads its devices.
        ActionButton(outputTabRect, "RefreshDevices", "> Refresh devices", 29, 470, 252, runtime.RefreshMenuDevices);

        // The input page and the Clear Voice page share the same rectangle; SelectPage shows only
        // one of them.
        var inputTabRect = Rect(panel, "InputTab", 28, 108, 1124, 385);
        inputPage = inputTabRect.gameObject;
        var microphones = Rect(inputTabRect, "MicrophoneDevices", 0, 0, 690, 306);
        Frame(microphones, SectionFrame);
        Text(microphones, "Heading", "VOICE INPUT DEVICE", 14, 8, 660, 28, 18, Heading, TextAlignmentOptions.MidlineLeft);
        microphoneContent = MicrophoneList(microphones);

        var help = Rect(inputTabRect, "MicrophoneHelp", 710, 0, 414, 306);
        Frame(help, SectionFrame);
        Text(help, "Heading", "ABOUT INPUT", 16, 8, 380, 28, 18, Heading, TextAlignmentOptions.MidlineLeft);
        Text(help, "Help", "Use game setting to follow the game's microphone choice. Select another device to use it for your voice. Changing the input briefly restarts voice capture.", 16, 48, 380, 115, 14, Color.white).enableWordWrapping = true;
        Text(help, "DisconnectedHelp", "Disconnected selections are kept. Refresh after reconnecting to retry microphone capture.", 16, 180, 380, 75, 13, Muted).enableWordWrapping = true;
        Text(help, "MicrophoneLevelLabel", "MICROPHONE INPUT LEVEL", 16, 260, 245, 18, 12, Muted);
        // Refresh overwrites this placeholder with the capture and signal state.
        microphoneLevelStatus = Text(help, "MicrophoneLevelStatus", "WAITING", 261, 260, 135, 18, 12, Muted, TextAlignmentOptions.MidlineRight);
        var meterTrack = Rect(help, "MicrophoneLevelTrack", 16, 282, 380, 12);
        Fill(meterTrack, new(0.16f, 0.16f, 0.16f), false);
        // The fill is anchored to the left edge and stretched vertically, so Refresh only sets its
        // width.
        microphoneLevelFill = Rect(meterTrack, "MicrophoneLevelFill", 0, 0, 0, 12);
        microphoneLevelFill.anchorMin = new(0, 0);
        microphoneLevelFill.anchorMax = new(0, 1);
        microphoneLevelFill.pivot = new(0, 0.5f);
        Fill(microphoneLevelFill, Orange, false);
        ActionButton(inputTabRect, "RefreshMicrophones", "> Refresh microphones", 0, 337, 254, runtime.RefreshMenuMicrophones);
        microphoneStatus = Text(inputTabRect, "MicrophoneStatus", "", 272, 337, 852, 34, 13, Muted);
        microphoneStatus.enableWordWrapping = true;

        var clearVoiceRect = Rect(panel, "ClearVoiceTab", 28, 108, 1124, 385);
        clearVoicePage = clearVoiceRect.gameObject;
        var settingsRect = Rect(clearVoiceRect, "ClearVoiceSettings", 0, 0, 356, 290);
        Frame(settingsRect, SectionFrame);
        Text(settingsRect, "Heading", "CLEAR VOICE SETTINGS", 14, 8, 328, 28, 18, Heading, TextAlignmentOptions.MidlineLeft);
        // This flips the saved setting only. The notice below tells the user that the change takes
        // effect after a game restart.
        clearVoiceCheck = Toggle(settingsRect, "ClearVoiceEnabled", "Enable Clear Voice", 44, out clearVoiceToggleState, () => runtime.ClearVoice.Enabled.Value = !runtime.ClearVoice.Enabled.Value);
        var restartNotice = Text(settingsRect, "RestartNotice", "Enable / disable changes require a game restart.", 15, 78, 326, 42, 14, Muted);
        restartNotice.enableWordWrapping = true;
        Text(settingsRect, "BitrateLabel", "Target bitrate:", 15, 132, 200, 24, 15, Color.white);
        bitrateValue = Text(settingsRect, "BitrateValue", "", 213, 132, 128, 24, 15, Orange, TextAlignmentOptions.MidlineRight);
        // With whole set to true, Slider draws one tick per kbps step: 295 marks about 1.05 units
        // apart across the 308-unit inner track.
        bitrateSlider = Slider(settingsRect, "BitrateKbps", 15, 170, 326, 6, 300, true, value => runtime.ClearVoice.BitrateKbps.Value = Mathf.RoundToInt(value));
        Text(settingsRect, "MinimumBitrate", "6 kbps", 15, 195, 100, 19, 13, Muted);
        Text(settingsRect, "MaximumBitrate", "300 kbps", 241, 195, 100, 19, 13, Muted, TextAlignmentOptions.MidlineRight);
        fecCheck = Toggle(settingsRect, "FecEnabled", "Send / receive FEC", 235, out fecToggleState, () => runtime.ClearVoice.FecEnabled.Value = !runtime.ClearVoice.FecEnabled.Value);
        var statusRect = Rect(clearVoiceRect, "ClearVoiceStatus", 380, 0, 744, 290);
        Frame(statusRect, SectionFrame);
        Text(statusRect, "Heading", "APPLIED STATUS", 16, 8, 712, 28, 18, Heading, TextAlignmentOptions.MidlineLeft);
        clearVoiceStatus = Text(statusRect, "Status", "", 16, 48, 712, 38, 18, Orange, TextAlignmentOptions.MidlineLeft);
        clearVoiceStatus.enableWordWrapping = true;
        clearVoiceApplied = Text(statusRect, "Encoder", "", 16, 94, 712, 52, 16, Color.white, TextAlignmentOptions.MidlineLeft);
        clearVoiceApplied.enableWordWrapping = true;
        clearVoiceDetails = Text(statusRect, "Details", "", 16, 151, 712, 122, 16, Muted, TextAlignmentOptions.MidlineLeft);
        clearVoiceDetails.enableWordWrapping = true;
        var info = Text(clearVoiceRect, "ClearVoiceHelp", "Bypasses input noise suppression, RNNoise, automatic gain and echo processing.\nExtends the normal voice filter to 20 kHz; radio and situational effects remain.\nOther players need Clear Voice enabled for improved transmission quality.", 0, 310, 1124, 72, 16, Muted);
        info.enableWordWrapping = true;

        // Show gives this button the initial keyboard or gamepad focus.
        closeButton = ActionButton(panel, "CloseMenu", "> Back", 832, 512, 320, runtime.CloseMenu);
        // The page must be chosen before Refresh, so only one page is active when the lists are
        // first built.
        SelectPage(0);
        Refresh();
    }

    /// <summary>
    /// Activates only the page whose index matches. Any index outside 0 to 2 hides all three pages
    /// and unmarks every tab. The title was created before the pages and would otherwise draw under
    /// them, so each call moves it to the last sibling and forces it visible.
    /// </summary>
    private void SelectPage(int page)
    {
        selectedPage = page;
        outputPage.SetActive(page == 0);
        inputPage.SetActive(page == 1);
        clearVoicePage.SetActive(page == 2);
        outputTab.SetChosen(page == 0);
        inputTab.SetChosen(page == 1);
        clearVoiceTab.SetChosen(page == 2);
        title.gameObject.SetActive(true);
        title.enabled = true;
        title.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Activates the root first, so the EventSystem and the sounds work. It then restores the
    /// remembered page, fills every widget, and finally focuses the Back button so navigation has a
    /// starting point.
    /// </summary>
    internal void Show()
    {
        root.SetActive(true);
        SelectPage(selectedPage);
        Refresh();
        eventSystem.SetSelectedGameObject(closeButton.gameObject);
    }

    /// <summary>
    /// Only hides the menu: the widgets, the cached selections and the chosen page are kept for the
    /// next Show.
    /// </summary>
    internal void Hide() => root.SetActive(false);

    /// <summary>
    /// Pushes the runtime state into every widget. Sliders are set with SetValueWithoutNotify so
    /// their change callbacks do not write the same values back into the runtime.
    /// </summary>
    internal void Refresh()
    {
        shortcut.text = F($"Open: {runtime.MenuKeyName} · Close: ESC");
        status.text = VoiceStatus();
        gameStatus.text = GameStatus();
        voiceDeviceHint.text = T(runtime.SplitEnabled ? "Choose a device for separated voice." : "Enable voice separation to choose a device.");
        // A volume of 1.24 is shown as "124%".
        volumeValue.text = $"{runtime.VoiceVolume * 100:0}%";
        latencyValue.text = $"{runtime.Latency} ms";
        volumeSlider.SetValueWithoutNotify(runtime.VoiceVolume);
        latencySlider.SetValueWithoutNotify(runtime.Latency / 10f);
        SetCheck(splitCheck, runtime.SplitEnabled);
        SetToggleState(splitState, runtime.SplitEnabled);
        // With separation off, the voice device list is greyed to half opacity and ignores clicks,
        // while the hint stays readable through its own group.
        voiceDeviceGroup.interactable = runtime.SplitEnabled;
        voiceDeviceGroup.blocksRaycasts = runtime.SplitEnabled;
        voiceDeviceGroup.alpha = runtime.SplitEnabled ? 1 : 0.5f;
        SetCheck(fallbackCheck, runtime.FallbackEnabled);
        SetToggleState(fallbackState, runtime.FallbackEnabled);
        var clearVoice = runtime.ClearVoice;
        SetCheck(clearVoiceCheck, clearVoice.Enabled.Value);
        SetToggleState(clearVoiceToggleState, clearVoice.Enabled.Value);
        SetCheck(fecCheck, clearVoice.FecEnabled.Value);
        SetToggleState(fecToggleState, clearVoice.FecEnabled.Value);
        bitrateSlider.SetValueWithoutNotify(clearVoice.BitrateKbps.Value);
        bitrateValue.text = $"{clearVoice.BitrateKbps.Value} kbps";
        clearVoiceStatus.text = T(clearVoice.Status());
        clearVoiceStatus.color = clearVoice.Failure == null ? Orange : Failure;
        // An ActualBitrate of 0 means the encoder has not reported yet. Otherwise the value is
        // divided by 1000, so 64000 is shown as 64 kbps.
        var actualBitrate = clearVoice.ActualBitrate == 0
            ? T("Waiting for voice")
            : $"{clearVoice.ActualBitrate / 1000} kbps";
        var fec = T(clearVoice.FecEnabled.Value ? "On" : "Off");
        // A negative ActualFec means no report yet; 1 shows On, and any other value shows Off.
        var actualFec = clearVoice.ActualFec < 0
            ? T("Waiting for voice")
            : T(clearVoice.ActualFec == 1 ? "On" : "Off");
        // The static ClearVoiceRuntime.Active flag, not the saved Enabled setting, decides between
        // encoder details and the off message.
        clearVoiceApplied.text = ClearVoiceRuntime.Active
            ? F($"Target bitrate: {clearVoice.BitrateKbps.Value} kbps\nEncoder bitrate: {actualBitrate}")
            : T("Off · using game defaults");
        clearVoiceDetails.text = ClearVoiceRuntime.Active
            ? F($"Send FEC (forward error correction): {fec} · Encoder report: {actualFec}\nActual encoder values appear when voice transmission starts.\nMono · 48 kHz · 20 ms\nTraffic varies with input, variable bitrate (VBR) and FEC.\nPacket loss concealment (PLC) remains enabled when FEC is off.\nFrames blocked by the packet limit: {clearVoice.DroppedPackets}")
            : T("Enable Clear Voice to display the encoder bitrate and FEC status.\nSaved bitrate and FEC settings take effect after the feature is enabled.");
        var discoveryError = runtime.DiscoveryError;
        // A discovery error takes priority over the normal explanation and is shown in the Failure
        // colour. Otherwise the text follows the fallback setting.
        explanation.text = discoveryError != null
            ? OutputDiscoveryGuidance(discoveryError)
            : runtime.FallbackEnabled
                ? T("Select game and voice devices separately. Voice errors use game output. The output buffer applies to voice.")
                : T("Select game and voice devices separately. Voice errors mute voice. The output buffer applies to voice.");
        explanation.color = discoveryError == null ? Muted : Failure;
        var activeMicrophone = runtime.ActiveMicrophoneDeviceName;
        var captureActive = runtime.MicrophoneCaptureRecording;
        // The checks are ordered by priority: discovery error, preview failure, capture stopped,
        // missing device name, and only then the current input name.
        microphoneStatus.text = runtime.MicrophoneDiscoveryError != null ? T("Microphone device discovery failed. Check the game log.")
            : runtime.MicrophonePreviewFailed ? T("Could not open the selected microphone for preview. Check the device and refresh the list to retry.")
            : !captureActive ? T("Microphone capture is not running. Refresh the list to retry.")
            : string.IsNullOrWhiteSpace(activeMicrophone) ? T("Microphone capture is running, but the device name is unavailable.")
            : F($"Current input: {DeviceLabel(activeMicrophone, T("Selected microphone"))}");
        // The fill width is 380 units times the level, so a level of 0.5 fills 190 units. A level
        // of 0.08 or more counts as a signal.
        var level = runtime.MicrophoneInputLevel;
        microphoneLevelFill.sizeDelta = new(380 * level, 0);
        var signalDetected = level >= 0.08f;
        microphoneLevelStatus.text = T(!captureActive ? "CAPTURE WAITING" : signalDetected ? "SIGNAL DETECTED" : "WAITING");
        microphoneLevelStatus.color = captureActive && signalDetected ? Orange : Muted;
        var defaultOutput = runtime.DefaultOutputDevice;
        // The signature joins the id=name pairs, the current default output, and each selected id
        // only when it is absent from the device list. Switching between two listed devices
        // therefore leaves the signature unchanged and only moves the highlight, while selecting
        // or losing a disconnected device forces a rebuild that adds or drops its row.
        var devicesSignature = string.Join("\n", runtime.Devices.Select(device => device.Id + "=" + device.Name))
            + "\n" + (defaultOutput == null ? "" : defaultOutput.Id + "=" + defaultOutput.Name)
            + "\n" + (runtime.Devices.Any(device => device.Id == runtime.SelectedDeviceId) ? "" : runtime.SelectedDeviceId)
            + "\n" + (runtime.Devices.Any(device => device.Id == runtime.SelectedGameDeviceId) ? "" : runtime.SelectedGameDeviceId);
        // After a build, each list holds at least the default row, so a row count of zero happens
        // only before the first build.
        if (devicesSignature != deviceSignature || deviceRows.Count == 0)
        {
            deviceSignature = devicesSignature;
            RebuildDevices(deviceContent, deviceRows, false, defaultOutput);
            RebuildDevices(gameDeviceContent, gameDeviceRows, true, defaultOutput);
            // Clearing these makes both highlight blocks below run against the freshly built rows.
            selectedDevice = null;
            selectedGameDevice = null;
        }
        if (selectedDevice != runtime.SelectedDeviceId)
        {
            selectedDevice = runtime.SelectedDeviceId;
            foreach (var row in deviceRows)
            {
                var selected = row.Id == selectedDevice;
                row.Row.SetChosen(selected);
                SetCheck(row.Check, selected);
            }
        }
        if (selectedGameDevice != runtime.SelectedGameDeviceId)
        {
            selectedGameDevice = runtime.SelectedGameDeviceId;
            foreach (var row in gameDeviceRows)
            {
                var selected = row.Id == selectedGameDevice;
                row.Row.SetChosen(selected);
                SetCheck(row.Check, selected);
            }
        }
        var selectedMicrophone = runtime.SelectedMicrophoneDeviceId;
        // Unlike the device signature, this always includes the selected microphone, so any
        // microphone selection change rebuilds the whole list.
        var microphonesSignature = string.Join("\n", runtime.MicrophoneDevices) + "\n" + selectedMicrophone;
        if (microphonesSignature != microphoneSignature || microphoneRows.Count == 0)
        {
            microphoneSignature = microphonesSignature;
            RebuildMicrophoneDevices();
            selectedMicrophoneDevice = null;
        }
        if (selectedMicrophoneDevice != selectedMicrophone)
        {
            selectedMicrophoneDevice = selectedMicrophone;
            foreach (var row in microphoneRows)
            {
                var selected = row.Name == selectedMicrophoneDevice;
                row.Row.SetChosen(selected);
                SetCheck(row.Check, selected);
            }
        }
    }

    /// <summary>
    /// Rebuilds one device list. Rows come in this order: the game row (for the game list only),
    /// the default row, each runtime device, and a disconnected row when the current selection
    /// matches none of these. For example, with devices A and B and a game selection X that is not
    /// listed, the game list gets five rows and a content height of 170.
    /// </summary>
    private void RebuildDevices(RectTransform content, List<(string Id, NativeMenuButton Row, Image Check)> rows, bool game, AudioDevice defaultOutput)
    {
        // Destroy is deferred to the end of the frame, so the children are removed by index from
        // the end while the child count still reflects them.
        for (var index = content.childCount - 1; index >= 0; index--) Object.Destroy(content.GetChild(index).gameObject);
        rows.Clear();
        var choices = new List<AudioDevice> { new("default", "Default output device") };
        if (game) choices.Insert(0, new("game", "Original game output"));
        choices.AddRange(runtime.Devices);
        var currentId = game ? runtime.SelectedGameDeviceId : runtime.SelectedDeviceId;
        if (choices.All(device => device.Id != currentId)) choices.Add(new(currentId, "Disconnected device"));
        // Labels for the game and default rows, and for connected devices, come from
        // DeviceChoices; disconnected rows use a fixed text instead.
        var labels = DeviceChoices.Create(runtime.Devices, currentId, game);
        for (var index = 0; index < choices.Count; index++)
        {
            var choice = choices[index];
            var row = Rect(content, "Device_" + choice.Id, 0, index * 34, 334, 31);
            var image = Fill(row, Color.white);
            var defaultRow = choice.Id == "default";
            // An id missing from the runtime devices is labelled as disconnected. Connected device
            // names fall back to "Output device" plus the row index when the font cannot draw
            // them; that index counts the game and default rows too.
            var label = (defaultRow || choice.Id == "game") ? T(labels.GetLabel(choice.Id))
                : runtime.Devices.All(device => device.Id != choice.Id) ? T("Disconnected device") : DeviceLabel(labels.GetLabel(choice.Id), F($"Output device {index}"));
            // The default row's name is narrowed to 136 units to leave room for the current
            // default device name at x 180.
            var text = Text(row, "DeviceName", label, 40, 1, defaultRow ? 136 : 285, 29, 14, Color.white, TextAlignmentOptions.MidlineLeft, false);
            text.enableAutoSizing = true;
            text.fontSizeMin = 10;
            text.fontSizeMax = 14;
            if (defaultRow && defaultOutput != null)
            {
                var current = Text(row, "CurrentDefaultOutput", "· " + DeviceLabel(defaultOutput.Name, T("Current device")), 180, 1, 144, 29, 10, Muted, TextAlignmentOptions.MidlineLeft);
                current.enableAutoSizing = true;
                current.fontSizeMin = 8;
                current.fontSizeMax = 10;
            }
            var check = Check(row, 8, 7, 17);
            var button = row.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            var menuRow = row.gameObject.AddComponent<NativeMenuButton>();
            menuRow.Initialize(button, text, check, Color.white, PlayHover);
            // The lambda captures this iteration's choice and the list kind, so each row writes
            // its own id to the game or voice selection before refreshing.
            button.onClick.AddListener(() =>
            {
                PlayConfirm();
                if (game) runtime.SelectedGameDeviceId = choice.Id;
                else runtime.SelectedDeviceId = choice.Id;
                Refresh();
            });
            rows.Add((choice.Id, menuRow, check));
        }
        // Content height is 34 units per row, which is what lets the ScrollRect scroll once the
        // rows outgrow the viewport.
        content.sizeDelta = new(0, choices.Count * 34);
    }

    /// <summary>
    /// Builds a vertically scrolling list: a container holding a viewport clipped by a RectMask2D,
    /// a content rect anchored to the top and stretched horizontally, and a thin bottom-to-top
    /// scrollbar at x 342 that hides itself when the content fits. It returns the content rect, and
    /// callers add the rows and set its height.
    /// </summary>
    private RectTransform DeviceList(RectTransform parent, float top = 44, float height = 215)
    {
        var container = Rect(parent, "DeviceList", 13, top, 350, height);
        var viewport = Rect(container, "Viewport", 0, 0, 335, height);
        viewport.gameObject.AddComponent<RectMask2D>();
        var content = Rect(viewport, "Content", 0, 0, 0, height);
        content.anchorMin = new(0, 1);
        content.anchorMax = new(1, 1);
        var scroll = container.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport;
        scroll.content = content;
        scroll.horizontal = false;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 24;
        var scrollbar = Rect(container, "Scrollbar", 342, 0, 6, height);
        Fill(scrollbar, new(0.18f, 0.18f, 0.18f));
        var handleArea = Rect(scrollbar, "Handle", 0, 0, 0, 0);
        Stretch(handleArea);
        var handle = Fill(handleArea, Muted);
        var scrollbarComponent = scrollbar.gameObject.AddComponent<Scrollbar>();
        scrollbarComponent.handleRect = handleArea;
        scrollbarComponent.targetGraphic = handle;
        scrollbarComponent.direction = Scrollbar.Direction.BottomToTop;
        scroll.verticalScrollbar = scrollbarComponent;
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        return content;
    }

    /// <summary>
    /// Builds the same scroll structure as DeviceList, with a 649-unit viewport, the scrollbar at x
    /// 656, and a fixed top of 44 and height of 245.
    /// </summary>
    private RectTransform MicrophoneList(RectTransform parent)
    {
        var container = Rect(parent, "DeviceList", 13, 44, 664, 245);
        var viewport = Rect(container, "Viewport", 0, 0, 649, 245);
        viewport.gameObject.AddComponent<RectMask2D>();
        var content = Rect(viewport, "Content", 0, 0, 0, 245);
        content.anchorMin = new(0, 1);
        content.anchorMax = new(1, 1);
        var scroll = container.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport;
        scroll.content = content;
        scroll.horizontal = false;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 24;
        var scrollbar = Rect(container, "Scrollbar", 656, 0, 6, 245);
        Fill(scrollbar, new(0.18f, 0.18f, 0.18f));
        var handleArea = Rect(scrollbar, "Handle", 0, 0, 0, 0);
        Stretch(handleArea);
        var handle = Fill(handleArea, Muted);
        var scrollbarComponent = scrollbar.gameObject.AddComponent<Scrollbar>();
        scrollbarComponent.handleRect = handleArea;
        scrollbarComponent.targetGraphic = handle;
        scrollbarComponent.direction = Scrollbar.Direction.BottomToTop;
        scroll.verticalScrollbar = scrollbarComponent;
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        return content;
    }

    /// <summary>
    /// Rebuilds the microphone list. The game-setting row comes first, then one row per device name
    /// (used as both id and label), then a disconnected row when the selection is neither the game
    /// setting nor a listed name. Rows are named by index, so duplicate device names still get
    /// distinct objects.
    /// </summary>
    private void RebuildMicrophoneDevices()
    {
        for (var index = microphoneContent.childCount - 1; index >= 0; index--)
            Object.Destroy(microphoneContent.GetChild(index).gameObject);
        microphoneRows.Clear();
        var choices = new List<(string Id, string Label)> { (MicrophoneChoices.GameSettingId, MicrophoneChoices.GameSettingLabel) };
        foreach (var deviceName in runtime.MicrophoneDevices) choices.Add((deviceName, deviceName));
        var currentId = runtime.SelectedMicrophoneDeviceId;
        if (currentId != MicrophoneChoices.GameSettingId && choices.All(choice => choice.Id != currentId))
            choices.Add((currentId, "Disconnected microphone"));
        for (var index = 0; index < choices.Count; index++)
        {
            var choice = choices[index];
            var row = Rect(microphoneContent, "Microphone_" + index, 0, index * 34, 649, 31);
            var image = Fill(row, Color.white);
            // Names the font cannot draw fall back to "Input device" plus the row index, which
            // counts the game-setting row.
            var label = choice.Id == MicrophoneChoices.GameSettingId ? T(choice.Label) : runtime.MicrophoneDevices.All(name => name != choice.Id)
                ? T("Disconnected microphone") : DeviceLabel(choice.Label, F($"Input device {index}"));
            var text = Text(row, "DeviceName", label, 40, 1, 600, 29, 14, Color.white, TextAlignmentOptions.MidlineLeft, false);
            text.enableAutoSizing = true;
            text.fontSizeMin = 10;
            text.fontSizeMax = 14;
            var check = Check(row, 8, 7, 17);
            var button = row.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            var menuRow = row.gameObject.AddComponent<NativeMenuButton>();
            menuRow.Initialize(button, text, check, Color.white, PlayHover);
            button.onClick.AddListener(() =>
            {
                PlayConfirm();
                runtime.SelectedMicrophoneDeviceId = choice.Id;
                Refresh();
            });
            microphoneRows.Add((choice.Id, menuRow, check));
        }
        microphoneContent.sizeDelta = new(0, choices.Count * 34);
    }

    /// <summary>
    /// Builds a clickable row with a label, an ON/OFF state text and a checkbox at the right. It
    /// hands back the checkbox and the state text so Refresh can update both through SetCheck and
    /// SetToggleState. Its NativeMenuButton gets no check image because the box is driven only by
    /// SetCheck.
    /// </summary>
    private Image Toggle(RectTransform parent, string name, string label, float y, out TextMeshProUGUI state, Action click, int size = 15)
    {
        var row = Rect(parent, name, 12, y, 300, 29);
        var image = Fill(row, Color.white);
        var text = Text(row, "Label", label, 3, 0, 205, 29, size, Color.white);
        state = Text(row, "State", "", 211, 0, 49, 29, 13, Muted, TextAlignmentOptions.MidlineRight);
        var box = Check(row, 272, 5, 19);
        var button = row.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        row.gameObject.AddComponent<NativeMenuButton>().Initialize(button, text, null, Color.white, PlayHover);
        // The order is sound, then the state change, then Refresh, so the row shows the new value
        // as soon as it is clicked.
        button.onClick.AddListener(() =>
        {
            PlayConfirm();
            click();
            Refresh();
        });
        return box;
    }

    /// <summary>
    /// Shows a localized ON in the accent colour or OFF in grey.
    /// </summary>
    private void SetToggleState(TextMeshProUGUI state, bool enabled)
    {
        state.text = T(enabled ? "ON" : "OFF");
        state.color = enabled ? Orange : Muted;
    }

    /// <summary>
    /// Builds a framed box that ignores raycasts, so clicks fall through to the row's button. It
    /// holds a hidden orange X child that SetCheck shows only when no checked sprite was found.
    /// </summary>
    private Image Check(RectTransform parent, float x, float y, float size)
    {
        var box = Rect(parent, "Checkbox", x, y, size, size);
        var image = box.gameObject.AddComponent<Image>();
        image.raycastTarget = false;
        image.sprite = frameSprite;
        image.type = Image.Type.Sliced;
        ThinBorder(image, 1);
        Text(box, "FallbackMark", "X", 0, 0, size, size, size * 0.8f, Orange, TextAlignmentOptions.Center).gameObject.SetActive(false);
        return image;
    }

    /// <summary>
    /// Shows the checked sprite when one exists, otherwise the plain frame with the X mark. If no
    /// frame sprite exists either, an unchecked box is hidden entirely.
    /// </summary>
    private void SetCheck(Image image, bool value)
    {
        image.sprite = value && checkedSprite != null ? checkedSprite : frameSprite;
        ThinBorder(image, 1);
        image.enabled = image.sprite != null;
        var mark = image.transform.Find("FallbackMark");
        // Check names the mark "FallbackMark", and every box it makes has it.
        if (mark != null) mark.gameObject.SetActive(value && checkedSprite == null);
    }

    /// <summary>
    /// Builds a horizontal slider whose handle travels over the inner width (width minus 18),
    /// offset 9 units, so that 9 units of track are left on each side for the 18-unit handle. Tick
    /// marks are drawn only for whole-number sliders.
    /// </summary>
    private Slider Slider(RectTransform parent, string name, float x, float y, float width, float minimum, float maximum, bool whole, Action<float> change)
    {
        var row = Rect(parent, name, x, y, width, 21);
        // A nearly transparent fill makes the whole row a raycast target, so clicks anywhere on it
        // reach the slider.
        Fill(row, new(0, 0, 0, 0.01f));
        var track = Rect(row, "Track", 0, 7, width, 8);
        Frame(track);
        if (whole)
        {
            var ticks = Mathf.RoundToInt(maximum - minimum);
            for (var index = 0; index <= ticks; index++)
            {
                // Spreads one tick per whole step across the inner width. For the 292-unit latency
                // slider, 18 steps put ticks about 15.2 units apart.
                var tickX = 9 + (width - 18) * index / ticks;
                Fill(Rect(row, "Tick_" + index, tickX - 0.5f, 15, 1, 3), Muted, false);
            }
        }
        var handleArea = Rect(Rect(row, "HandleArea", 9, 0, width - 18, 21), "Handle", 0, 0, 18, 18);
        handleArea.pivot = new(0.5f, 0.5f);
        // Slider stretches the handle vertically across the 21-unit handle area, so a height delta
        // of -3 leaves the handle 18 units tall.
        handleArea.sizeDelta = new(18, -3);
        var handle = handleArea.gameObject.AddComponent<Image>();
        handle.sprite = frameSprite;
        handle.type = Image.Type.Sliced;
        handle.color = Color.white;
        ThinBorder(handle, 3);
        var slider = row.gameObject.AddComponent<Slider>();
        slider.targetGraphic = handle;
        slider.handleRect = handleArea;
        slider.minValue = minimum;
        slider.maxValue = maximum;
        slider.wholeNumbers = whole;
        var colors = slider.colors;
        colors.normalColor = Color.white;
        colors.highlightedColor = Orange;
        colors.pressedColor = Orange;
        colors.selectedColor = Color.white;
        slider.colors = colors;
        // The callback only updates the runtime; the value labels catch up on the next Refresh.
        slider.onValueChanged.AddListener(value => change(value));
        return slider;
    }

    /// <summary>
    /// Builds an orange-labelled button that plays the confirm sound and runs the action. It does
    /// not call Refresh, so actions that change the runtime rely on a later Refresh to show it.
    /// </summary>
    private Button ActionButton(RectTransform parent, string name, string label, float x, float y, float width, Action action)
    {
        var box = Rect(parent, name, x, y, width, 29);
        var image = Fill(box, Color.white);
        var text = Text(box, "Label", label, 9, 0, width - 18, 29, 17, Orange, TextAlignmentOptions.MidlineLeft);
        var button = box.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        box.gameObject.AddComponent<NativeMenuButton>().Initialize(button, text, null, Orange, PlayHover);
        button.onClick.AddListener(() =>
        {
            PlayConfirm();
            action();
        });
        return button;
    }

    private void PlayHover() => PlaySound(false);

    private void PlayConfirm() => PlaySound(true);

    /// <summary>
    /// Prefers the network manager's press and select clips, and falls back to the pre-init scene's
    /// clips when those are missing. A sound plays only while the menu is shown, so hover events on
    /// a hidden menu stay silent.
    /// </summary>
    private void PlaySound(bool confirm)
    {
        var manager = GameNetworkManager.Instance;
        var clip = manager == null ? null : confirm ? manager.buttonPressSFX : manager.buttonSelectSFX;
        if (clip == null)
        {
            var preInit = Object.FindObjectOfType<PreInitSceneScript>();
            if (preInit != null) clip = confirm ? preInit.selectSFX : preInit.hoverSFX;
        }
        if (clip != null && root.activeInHierarchy) audio.PlayOneShot(clip);
    }

    /// <summary>
    /// Creates a label that ignores raycasts, so clicks reach the row's image. Rich text is off, so
    /// tags inside device names show literally, and text that overflows ends in an ellipsis. Device
    /// rows pass false for localize because their labels are already localized or are raw device
    /// names.
    /// </summary>
    private TextMeshProUGUI Text(Transform parent, string name, string value, float x, float y, float width, float height, float size, Color color, TextAlignmentOptions alignment = TextAlignmentOptions.MidlineLeft, bool localize = true)
    {
        var text = Rect(parent, name, x, y, width, height).gameObject.AddComponent<TextMeshProUGUI>();
        text.font = font;
        text.fontSize = size;
        text.text = localize ? T(value) : value;
        text.color = color;
        text.alignment = alignment;
        text.enableWordWrapping = false;
        text.richText = false;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Adds a stretched child that draws only the border of the frame sprite, so it can sit over
    /// filled content without hiding it.
    /// </summary>
    private void Frame(RectTransform rect, Color? tint = null)
    {
        var frame = Rect(rect, "Frame", 0, 0, 0, 0);
        Stretch(frame);
        var image = frame.gameObject.AddComponent<Image>();
        image.sprite = frameSprite;
        image.type = Image.Type.Sliced;
        image.fillCenter = false;
        image.color = tint ?? Color.white;
        image.raycastTarget = false;
        ThinBorder(image, 1);
    }

    /// <summary>
    /// Gives a specific Windows sound-settings message when the error text contains the code
    /// 0x80070490 in any letter case. Any other error is shown in a generic message with its
    /// details appended.
    /// </summary>
    private string OutputDiscoveryGuidance(string error)
    {
        if (error.Contains("0x80070490", StringComparison.OrdinalIgnoreCase))
            return T("No default playback device was found. Enable and set one as default in Windows Settings > System > Sound, then choose Refresh devices below. (0x80070490)");
        return F($"Could not list Windows audio devices. Check connections and refresh the device list below. Details: {error}");
    }

    /// <summary>
    /// Separation being off comes first, then output readiness. A selected id missing from the
    /// device list is shown as the default device when it is "default", and as a generic selected
    /// device otherwise.
    /// </summary>
    private string VoiceStatus()
    {
        if (!runtime.SplitEnabled)
            return T("VOICE SEPARATION OFF / Game output");
        if (!runtime.OutputReady)
            return T(runtime.FallbackEnabled ? "RECONNECTING / Game output" : "RECONNECTING / Voice muted");
        var name = runtime.Devices.FirstOrDefault(item => item.Id == runtime.SelectedDeviceId)?.Name
            ?? T(runtime.SelectedDeviceId == "default" ? "Default output device" : "Selected output device");
        return F($"VOICE OUTPUT / {DeviceLabel(name, T("Selected device"))}");
    }

    /// <summary>
    /// Unlike VoiceStatus, readiness is checked before the routing flag, so a game output that is
    /// not ready reports switching even when routing is off.
    /// </summary>
    private string GameStatus()
    {
        if (!runtime.GameOutputReady)
            return T("GAME OUTPUT / Switching or retrying");
        if (!runtime.GameRoutingEnabled)
            return T("GAME OUTPUT / Original game output");
        var name = runtime.Devices.FirstOrDefault(item => item.Id == runtime.SelectedGameDeviceId)?.Name
            ?? T(runtime.SelectedGameDeviceId == "default" ? "Default output device" : "Selected output device");
        return F($"GAME OUTPUT / {DeviceLabel(name, T("Selected device"))}");
    }

    private string T(string english) => localization.Text(english);

    private string F(FormattableString english) => localization.Format(english);

    /// <summary>
    /// Returns the name only when the font copy, including its fallbacks, has every character in
    /// it. Otherwise it returns the fallback text, so no row shows missing glyphs.
    /// </summary>
    private string DeviceLabel(string name, string fallback)
    {
        return font.HasCharacters(name, out _, true, false) ? name : fallback;
    }

    /// <summary>
    /// Scales the sliced sprite so its thickest border draws about width units wide. For example, a
    /// border of 16 pixels at 100 pixels per unit with a width of 1 gives a multiplier of 16, and a
    /// width of 3 gives about 5.33.
    /// </summary>
    private static void ThinBorder(Image image, float width)
    {
        if (image.sprite == null) return;
        var border = image.sprite.border;
        var maximum = Mathf.Max(Mathf.Max(border.x, border.y), Mathf.Max(border.z, border.w));
        if (maximum > 0) image.pixelsPerUnitMultiplier = maximum * 100 / (image.sprite.pixelsPerUnit * width);
    }

    /// <summary>
    /// Creates a child anchored at the parent's top-left, with y measured downward: (28, 61) places
    /// its top-left corner 28 units right and 61 units down.
    /// </summary>
    private static RectTransform Rect(Transform parent, string name, float x, float y, float width, float height)
    {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.pivot = rect.anchorMax = rect.anchorMin = new(0, 1);
        rect.anchoredPosition = new(x, -y);
        rect.sizeDelta = new(width, height);
        return rect;
    }

    /// <summary>
    /// Makes the rect fill its parent exactly, with no margins.
    /// </summary>
    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Images are raycast targets unless told otherwise, so plain backgrounds and rows catch clicks
    /// by default.
    /// </summary>
    private static Image Fill(RectTransform rect, Color color, bool raycast = true)
    {
        var image = rect.gameObject.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = raycast;
        return image;
    }

    /// <summary>
    /// Destroying the root removes every widget and the menu's EventSystem with it. The AudioSource
    /// lives on the parent and the font is a separate copy, so both are destroyed explicitly.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        root.SetActive(false);
        Object.Destroy(root);
        Object.Destroy(audio);
        Object.Destroy(font);
    }
}
