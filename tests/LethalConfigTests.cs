/*
 * Tests the LethalConfig integration end to end. Each test builds a Session, finds registered menu
 * items by display name and type, and drives them the way the mod menu would. It then reads the
 * runtime, the bound config entries, the lobby log or the played endpoint files to see the effect.
 * Session.Entry binds the same section and key again, so comparisons are made against the entries
 * the runtime holds. The last test runs without LethalConfig to show that items are registered
 * only when it is loaded.
 */
using System.Linq;
using BepInEx.Configuration;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.MonoBehaviours.Components;
using LethalVoiceRouter.Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace LethalVoiceRouter.Tests;

public sealed class LethalConfigTests
{
    /// <summary>
    /// Single throws when no item, or more than one item, of type T carries the name, so a renamed
    /// or duplicated menu item fails here.
    /// </summary>
    private static T Item<T>(string name) where T : BaseConfigItem => LethalConfigManager.Items.OfType<T>().Single(item => item.Name == name);

    [Fact]
    public void ItemsAreRegisteredOnTheRuntimesEntries()
    {
        using var session = new Session(lethalConfig: true);
        ConfigEntryBase[] expected =
        [
            session.Entry<bool>("ClearVoice", "Enabled"), session.Entry<int>("ClearVoice", "BitrateKbps"), session.Entry<bool>("ClearVoice", "FecEnabled"),
            session.Entry<bool>("General", "Enabled"), session.Entry<bool>("General", "FallbackToGameOutput"), session.Entry<Key>("General", "MenuKey"),
            session.Entry<string>("Output", "DeviceName"), session.Entry<string>("GameOutput", "DeviceName"), session.Entry<string>("Input", "MicrophoneDeviceName"),
            session.Entry<float>("Output", "VoiceVolume"), session.Entry<float>("Output", "LatencyMs"), session.Entry<int>("Output", "MaximumQueueMs"),
        ];
        // Same objects, in menu order: the items edit the entries the runtime listens to.
        Assert.Equal(expected, LethalConfigManager.Items.Select(item => item.BaseConfigEntry).OfType<ConfigEntryBase>());
        // The id entries and the raw microphone name are kept off the menu; the name-based
        // drop-downs write them instead, as the next test shows.
        Assert.Equal([session.Entry<string>("Output", "DeviceId"), session.Entry<string>("GameOutput", "DeviceId"), session.Entry<string>("Input", "MicrophoneName")],
            LethalConfigManager.SkippedEntries);
        Assert.Contains("transmit microphone", LethalConfigManager.ModDescription);
        Assert.Contains("Headset Earphone", Item<TextDropDownConfigItem>("Voice output device").Values);
        Assert.Contains(Lobby.Microphone, Item<TextDropDownConfigItem>("Transmit microphone").Values);

        // Output must be open first, or OutputReady being false after unchecking would prove
        // nothing.
        session.RunUntil(() => session.Runtime.OutputReady);
        Item<BoolCheckBoxConfigItem>("Separate voice output").CurrentValue = false;
        session.RunUntil(() => session.Lobby.Log.Contains("[Info] Voice separation disabled."));
        Assert.False(session.Runtime.OutputReady);
        Item<FloatSliderConfigItem>("Voice volume multiplier").CurrentValue = 0.5f;
        // No frame runs between the write and the check, so the slider reaches the router's volume
        // synchronously.
        Assert.Equal(0.5f, VoiceRouterRuntime.Router.Volume);

        // FindObjectsOfType(true) also returns inactive objects, so an empty result means the menu
        // object does not exist until the button is pressed.
        GameObject[] Menu() => Object.FindObjectsOfType<GameObject>(true).Where(g => g.name == "LethalVoiceRouter.Menu").ToArray();
        Assert.Empty(Menu());
        Item<GenericButtonConfigItem>("Output settings window").Press();
        Assert.True(Menu().Single().activeSelf);
    }

    [Fact]
    public void DropDownChoicesReachTheDeviceSettings()
    {
        using var session = new Session(lethalConfig: true);
        session.RunUntil(() => session.Runtime.OutputReady);
        Item<TextDropDownConfigItem>("Voice output device").CurrentValue = "Headset Earphone";
        // The drop-down lists display names; choosing one stores the matching endpoint id, here
        // HeadsetId.
        Assert.Equal(Lobby.HeadsetId, session.Entry<string>("Output", "DeviceId").Value);
        session.RunUntil(() => session.Runtime.OutputReady && session.Played(Lobby.HeadsetId).Length > 0);
        int before = session.Played(Lobby.HeadsetId).Length;
        session.Run(0.5);
        // A 440 Hz component above 0.1 in the newest half second shows remote voice, not silence,
        // reaching the headset file.
        Assert.True(Session.Tone(session.Played(Lobby.HeadsetId), 440) > 0.1);
        Assert.True(session.Played(Lobby.HeadsetId).Length > before);

        UnityHost.AddMicrophone("Headset Microphone", _ => 0f);
        // The microphone list is refreshed by hand so the new device is among the drop-down values
        // before it is chosen.
        session.Runtime.RefreshMenuMicrophones();
        Item<TextDropDownConfigItem>("Transmit microphone").CurrentValue = "Headset Microphone";
        Assert.Equal("Headset Microphone", session.Entry<string>("Input", "MicrophoneName").Value);
        session.Run(0.1);
        Assert.Equal("Headset Microphone", session.Lobby.Comms.MicrophoneName);
    }

    [Fact]
    public void RefreshPutsNewDevicesInTheListsAndAnOpenDropDown()
    {
        using var session = new Session(lethalConfig: true);
        var voice = Item<TextDropDownConfigItem>("Voice output device");
        // A controller bound to the item acts as an open drop-down, so the test can check that a
        // refresh also reaches live options.
        var open = new GameObject("Dropdown").AddComponent<TextDropDownController>();
        open.SetConfigItem(voice);
        session.Run(0.1);
        Assert.DoesNotContain("New Speakers", open.Options);

        Session.Audio($"{Lobby.SpeakersId}=Speakers;{Lobby.HeadsetId}=Headset Earphone;{{0.0.0.00000000}}.{{new}}=New Speakers", Lobby.SpeakersId, Lobby.HeadsetId);
        UnityHost.AddMicrophone("USB Microphone", _ => 0f);
        // Checked without running a frame: the press updates item values and the open controller's
        // options at once, for both output lists and the microphone list.
        Item<GenericButtonConfigItem>("Refresh device lists").Press();
        Assert.Contains("New Speakers", voice.Values);
        Assert.Contains("New Speakers", open.Options);
        Assert.Contains("New Speakers", Item<TextDropDownConfigItem>("Game output device").Values);
        Assert.Contains("USB Microphone", Item<TextDropDownConfigItem>("Transmit microphone").Values);
    }

    [Fact]
    public void WithoutLethalConfigNothingIsRegisteredOrSaid()
    {
        using var session = new Session();
        session.RunUntil(() => session.Runtime.OutputReady);
        Assert.Empty(LethalConfigManager.Items);
        Assert.Null(LethalConfigManager.ModDescription);
        // No log line may mention LethalConfig, so its absence produces no message.
        Assert.DoesNotContain(session.Lobby.Log, line => line.Contains("LethalConfig"));
    }
}
