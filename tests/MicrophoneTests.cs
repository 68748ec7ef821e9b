/*
 * Covers how the runtime picks the game's transmit microphone and meters its level. The Input
 * entries select a device, the game's comms object shows the name and capture in use, and
 * UnityHost adds or removes microphones to simulate plugging them in and out. Outside a lobby the
 * meter reads a preview that the runtime opens while the menu is shown; in a lobby it follows
 * Dissonance's capture.
 */
using System.Linq;
using LethalVoiceRouter.Example;
using UnityEngine;
using Xunit;

namespace LethalVoiceRouter.Tests;

public sealed class MicrophoneTests
{
    /// <summary>
    /// GameSetting is the entry value that means "use the game's own choice".
    /// </summary>
    private const string Headset = "Headset Microphone", GameSetting = "__lvr_game_setting__";

    [Fact]
    public void SelectionIsAppliedKeptWhileUnpluggedAndTheGameChoiceRestored()
    {
        using var session = new Session();
        var comms = session.Lobby.Comms;
        comms.MicrophoneName = Lobby.Microphone;
        var selected = session.Entry<string>("Input", "MicrophoneName");
        var label = session.Entry<string>("Input", "MicrophoneDeviceName");
        UnityHost.AddMicrophone(Headset, _ => 0f);
        // Adding a device alone does not change the game's microphone; only setting the entry
        // does.
        session.RunUntil(() => session.Runtime.MicrophoneDevices.Contains(Headset));
        Assert.Equal(Lobby.Microphone, comms.MicrophoneName);

        selected.Value = Headset;
        session.Run(0.1);
        Assert.Equal(Headset, comms.MicrophoneName);
        Assert.Equal(Headset, label.Value);
        Assert.True(comms.MicrophoneCapture!.IsRecording);

        // Unplugged, the choice stays; capture restarts on the device once it is back.
        UnityHost.RemoveMicrophone(Headset);
        // While the device is gone, the label shows it as disconnected, but the selected name and
        // the game's name stay and recording stops.
        session.RunUntil(() => label.Value == $"Disconnected microphone [{Headset}]");
        Assert.Equal(Headset, selected.Value);
        Assert.Equal(Headset, comms.MicrophoneName);
        Assert.False(comms.MicrophoneCapture!.IsRecording);
        UnityHost.AddMicrophone(Headset, _ => 0f);
        session.RunUntil(() => comms.MicrophoneCapture!.IsRecording);
        Assert.Equal(Headset, comms.MicrophoneCapture!.Device);
        Assert.Equal(Headset, label.Value);

        // This value hands the choice back to the microphone the game had before.
        selected.Value = GameSetting;
        session.Run(0.1);
        Assert.Equal(Lobby.Microphone, comms.MicrophoneName);
        Assert.Equal("Use game setting", label.Value);
    }

    [Fact]
    public void TheMeterShowsTheSignalLevelFromPreviewAndFromCapture()
    {
        using var session = new Session();
        var runtime = session.Runtime;
        var selected = session.Entry<string>("Input", "MicrophoneName");
        LeaveLobby(session);
        UnityHost.AddMicrophone("Silent Microphone", _ => 0f);
        selected.Value = Lobby.Microphone;
        // Opening the menu outside a lobby starts the preview that feeds MicrophoneInputLevel.
        runtime.ToggleMenu();
        // RMS 0.3/sqrt(2) is -13.5 dBFS, which the -60..0 dB scale puts at 0.78.
        session.Run(0.6);
        Assert.InRange(runtime.MicrophoneInputLevel, 0.72f, 0.84f);

        selected.Value = "Silent Microphone";
        session.Run(1);
        Assert.InRange(runtime.MicrophoneInputLevel, 0f, 0.05f);
        // A silent device reads near zero without counting as a failed preview.
        Assert.False(runtime.MicrophonePreviewFailed);

        // In a lobby Dissonance owns the device and the meter listens to its capture.
        session.Lobby.Comms.IsNetworkInitialized = true;
        GameNetworkManager.Instance!.currentLobby = 1;
        selected.Value = Lobby.Microphone;
        session.Run(0.6);
        Assert.InRange(runtime.MicrophoneInputLevel, 0.72f, 0.84f);
    }

    [Fact]
    public void ADeviceThatCannotOpenMarksThePreviewFailed()
    {
        using var session = new Session();
        LeaveLobby(session);
        session.Entry<string>("Input", "MicrophoneName").Value = "Unplugged Microphone";
        session.Runtime.ToggleMenu();
        // A name that no device has makes the preview fail and keeps the level at zero; choosing a
        // live device clears the failure.
        session.RunUntil(() => session.Runtime.MicrophonePreviewFailed);
        Assert.Equal(0f, session.Runtime.MicrophoneInputLevel);

        session.Entry<string>("Input", "MicrophoneName").Value = Lobby.Microphone;
        session.Run(0.3);
        Assert.False(session.Runtime.MicrophonePreviewFailed);
        Assert.True(session.Runtime.MicrophoneInputLevel > 0.5f);
    }

    /// <summary>
    /// Clearing both the network state and the current lobby makes the runtime treat the player as
    /// outside a lobby.
    /// </summary>
    private static void LeaveLobby(Session session)
    {
        session.Lobby.Comms.IsNetworkInitialized = false;
        GameNetworkManager.Instance!.currentLobby = null;
    }
}
