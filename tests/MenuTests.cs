/*
 * Drives the in-game settings menu as a player would. Tap presses a key for one frame and then
 * releases it, Click fires a button's pointer-click handler, and Find walks the menu hierarchy by
 * GameObject name. Tests check that the menu suspends and then restores the cursor, the event
 * system, input actions and player controls. They also check that each control writes its config
 * entry and label, that device rows rebuild after a refresh, and that text switches to Korean when
 * the LCKR plugin and its font are present.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using LethalVoiceRouter.Example;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace LethalVoiceRouter.Tests;

public sealed class MenuTests
{
    [Fact]
    public void OpensAndClosesWithStateRestored()
    {
        using var session = new Session();
        // The cursor, a game EventSystem, an enabled action and the local player are set up first,
        // so the test can see opening suspend each one and closing put each one back.
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        var game = new GameObject("EventSystem").AddComponent<EventSystem>();
        var actions = new InputActionAsset();
        InputSystem.actions = actions;
        var jump = actions.AddActionMap("Movement").AddAction("Jump");
        jump.Enable();
        var player = GameNetworkManager.Instance!.localPlayerController!;
        session.Run(0.05);

        Tap(session, Key.F8);
        Assert.True(Menu().activeInHierarchy);
        Assert.True(Cursor.visible && Cursor.lockState == CursorLockMode.None);
        // While the menu is open, the game's EventSystem, its Jump action and the player's look
        // and move input are all turned off.
        Assert.False(game.enabled);
        Assert.False(jump.enabled);
        Assert.True(player.disableLookInput && player.disableMoveInput);

        Tap(session, Key.Escape);
        Assert.False(Menu().activeInHierarchy);
        Assert.True(!Cursor.visible && Cursor.lockState == CursorLockMode.Locked);
        Assert.True(game.enabled);
        // Closing re-enables the game's EventSystem and makes it current again.
        Assert.Same(game, EventSystem.current);
        Assert.True(jump.enabled);
        Assert.False(player.disableLookInput || player.disableMoveInput);

        // F8 also closes an open menu.
        Tap(session, Key.F8);
        Assert.True(Menu().activeInHierarchy);
        Tap(session, Key.F8);
        Assert.False(Menu().activeInHierarchy);
    }

    [Fact]
    public void EachControlChangesItsSetting()
    {
        using var session = new Session();
        Tap(session, Key.F8);

        // The tabs are exclusive: showing Input hides Output.
        Click("InputTabButton");
        Assert.True(Active("InputTab"));
        Assert.False(Active("OutputTab"));
        Click("OutputTabButton");

        Click("SplitEnabled");
        Assert.False(session.Entry<bool>("General", "Enabled").Value);
        // Each toggle flips its bool entry and writes OFF into its State label when the entry is
        // cleared.
        Assert.Equal("OFF", Text("State", Find("SplitEnabled")));
        Click("SplitEnabled");
        Assert.True(session.Entry<bool>("General", "Enabled").Value);
        Click("FallbackEnabled");
        Assert.False(session.Entry<bool>("General", "FallbackToGameOutput").Value);
        Assert.Equal("OFF", Text("State", Find("FallbackEnabled")));

        Find("VoiceVolume").GetComponent<Slider>().value = 1.5f;
        // The latency slider counts in 10 ms steps: 7 becomes a LatencyMs of 70 and the label "70
        // ms", while a volume of 1.5 shows as 150%.
        Find("OutputLatency").GetComponent<Slider>().value = 7;
        session.Run(0.05);
        Assert.Equal(1.5f, session.Entry<float>("Output", "VoiceVolume").Value);
        Assert.Equal(70f, session.Entry<float>("Output", "LatencyMs").Value);
        Assert.Equal("150%", Text("VolumeValue"));
        Assert.Equal("70 ms", Text("LatencyValue"));

        // Choosing a listed device in place of "default" rebuilds the rows after the frame.
        Click(Find("Device_" + Lobby.HeadsetId, Find("OutputDevices")));
        // The entry changes on the click itself; the row rebuild is only seen after the run.
        Assert.Equal(Lobby.HeadsetId, session.Entry<string>("Output", "DeviceId").Value);
        session.Run(0.05);
        Assert.True(Active("FallbackMark", Find("Device_" + Lobby.HeadsetId, Find("OutputDevices"))));
        Click(Find("Device_" + Lobby.SpeakersId, Find("GameOutputDevices")));
        Assert.Equal(Lobby.SpeakersId, session.Entry<string>("GameOutput", "DeviceId").Value);
        // The status text updates once the game output reopens on Speakers, which may take several
        // frames.
        session.RunUntil(() => Text("GameOutputStatus") == "GAME OUTPUT / Speakers");

        Click("InputTabButton");
        // Microphone_1 is the row that lists the lobby's microphone.
        var microphone = Find("Microphone_1");
        Assert.Equal(Lobby.Microphone, Text("DeviceName", microphone));
        Click(microphone);
        Assert.Equal(Lobby.Microphone, session.Entry<string>("Input", "MicrophoneName").Value);
        session.Run(0.05);
        Assert.True(Active("FallbackMark", Find("Microphone_1")));

        Click("ClearVoiceTabButton");
        Find("BitrateKbps").GetComponent<Slider>().value = 96;
        session.Run(0.05);
        Assert.Equal(96, session.Entry<int>("ClearVoice", "BitrateKbps").Value);
        Assert.Equal("96 kbps", Text("BitrateValue"));

        Click("OutputTabButton");
        // The id is made by swapping "headset" for "usb" in HeadsetId, so it stays distinct only
        // while HeadsetId contains that word.
        var usb = Lobby.HeadsetId.Replace("headset", "usb");
        Session.Audio($"{Lobby.SpeakersId}=Speakers;{Lobby.HeadsetId}=Headset Earphone;{usb}=USB Speakers", Lobby.SpeakersId, Lobby.HeadsetId);
        // Refresh rebuilds the device rows, and after a frame the new endpoint has its own named
        // row.
        Click("RefreshDevices");
        session.Run(0.05);
        Assert.Equal("USB Speakers", Text("DeviceName", Find("Device_" + usb, Find("OutputDevices"))));

        Click("CloseMenu");
        Assert.False(Menu().activeInHierarchy);
    }

    [Fact]
    public void MissingDefaultDeviceShowsGuidance()
    {
        using var session = new Session();
        Tap(session, Key.F8);
        // While a default playback device exists, the explanation carries no not-found code.
        Assert.DoesNotContain("0x80070490", Text("Explanation"));
        Session.Audio($"{Lobby.HeadsetId}=Headset Earphone", "", Lobby.HeadsetId);
        Click("RefreshDevices");
        session.Run(0.05);
        // After a refresh with no default device set, the explanation opens with guidance and
        // quotes the HResult.
        Assert.StartsWith("No default playback device", Text("Explanation"));
        Assert.Contains("0x80070490", Text("Explanation"));
    }

    [Fact]
    public void KoreanTextWithLckrFont()
    {
        // The Speakers endpoint gets a Cyrillic name here, and the Korean menu labels it by number
        // instead.
        using var session = new Session(endpoints: $"{Lobby.SpeakersId}=Динамики;{Lobby.HeadsetId}=Headset Earphone");
        // Every precomposed Hangul syllable from U+AC00 through U+D7A3, plus the middle dot used
        // in labels, goes into the font, with TextMeshPro's default font as fallback.
        var hangul = new string(Enumerable.Range(0xAC00, 0xD7A4 - 0xAC00).Select(code => (char)code).ToArray());
        Lckr.font3270_Regular_SDF = new TMP_FontAsset("LCKR Regular SDF", hangul + "·") { fallbackFontAssetTable = [TMP_Settings.defaultFontAsset] };
        var plugin = new GameObject("LCKR").AddComponent<Lckr>();
        // With the font set and the plugin listed under its GUID in Chainloader.PluginInfos, the
        // menu opens with Korean labels.
        Chainloader.PluginInfos["asta.light.LCKR"] = new PluginInfo(new BepInPlugin("asta.light.LCKR", "LCKR", "1.0.0"), plugin);
        Tap(session, Key.F8);

        Assert.Equal("> 출력", Text("Label", Find("OutputTabButton")));
        Assert.Equal("> 마이크 입력", Text("Label", Find("InputTabButton")));
        var voice = Find("OutputDevices");
        Assert.Equal("· 현재 장치", Text("CurrentDefaultOutput", Find("Device_default", voice)));
        Assert.Equal("출력 장치 1", Text("DeviceName", Find("Device_" + Lobby.SpeakersId, voice)));
    }

    /// <summary>
    /// A minimal plugin that carries the GUID and a static font field, which the Korean test fills
    /// before registering the plugin.
    /// </summary>
    [BepInPlugin("asta.light.LCKR", "LCKR", "1.0.0")]
    private sealed class Lckr : BaseUnityPlugin
    {
        internal static TMP_FontAsset? font3270_Regular_SDF;
    }

    // A player's key press: down for a frame, then up for a frame.
    private static void Tap(Session session, Key key)
    {
        // Keyboard.current is shared across tests, so the release sits in finally to keep a failed
        // run from leaving the key held down.
        Keyboard.current.Press(key);
        try { session.Run(0.02); }
        finally { Keyboard.current.Release(key); }
        // The second run lets a frame see the key up before the next Tap presses it again.
        session.Run(0.02);
    }

    /// <summary>
    /// FindObjectsOfTypeAll also returns inactive objects, so this finds the menu while it is
    /// closed; Single fails if the menu is missing or duplicated.
    /// </summary>
    private static GameObject Menu() => Resources.FindObjectsOfTypeAll<GameObject>().Single(item => item.name == "LethalVoiceRouter.Menu");

    /// <summary>
    /// Searches under the menu root by default and throws an XunitException naming the control when
    /// nothing matches.
    /// </summary>
    private static Transform Find(string name, Transform? under = null) => Search(under ?? Menu().transform, name) ?? throw new Xunit.Sdk.XunitException($"no {name}");

    /// <summary>
    /// Depth-first in child order: each child is checked before its subtree and the first match
    /// wins, so duplicate names resolve to the earliest one. The child test skips destroyed
    /// objects, which Unity treats as false.
    /// </summary>
    private static Transform? Search(Transform node, string name)
    {
        for (var index = 0; index < node.childCount; index++)
        {
            var child = node.GetChild(index);
            if (child && child.name == name) return child;
            if (Search(child, name) is { } found) return found;
        }
        return null;
    }

    /// <summary>
    /// Reads activeSelf, so a control under a hidden parent still counts as active.
    /// </summary>
    private static bool Active(string name, Transform? under = null) => Find(name, under).gameObject.activeSelf;

    private static string Text(string name, Transform? under = null) => Find(name, under).GetComponent<TMP_Text>().text;

    private static void Click(string name) => Click(Find(name));

    /// <summary>
    /// Calls the button's click handler directly with the current EventSystem, without raycasting,
    /// so nothing in front of the button can block the click.
    /// </summary>
    private static void Click(Transform target) => target.GetComponent<Button>().OnPointerClick(new PointerEventData(EventSystem.current));
}
