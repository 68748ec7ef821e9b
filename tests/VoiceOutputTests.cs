/*
 * Checks where remote voices play. With separation on, they leave their game AudioSources and
 * reach the voice endpoint file at their own mixer gain. With a failed device, they fall back to
 * the game output if fallback is allowed. With separation off, they stay in the game.
 */
using System;
using System.Linq;
using Dissonance.Audio.Playback;
using LethalVoiceRouter.Example;
using UnityEngine;
using Xunit;

namespace LethalVoiceRouter.Tests;

public sealed class VoiceOutputTests
{
    [Fact]
    public void RemoteVoicesLeaveTheGameOutputForTheVoiceDeviceWithTheirOwnGain()
    {
        using var session = new Session();
        // A playback named Player0 is the local player's own voice, which the router must leave
        // out.
        var own = new GameObject("Player0 voice", typeof(AudioSource), typeof(SamplePlaybackComponent)).AddComponent<VoicePlayback>();
        own.PlayerName = "Player0";
        session.RunUntil(() => session.Runtime.OutputReady);
        // Over a second of playback fills the half-second window that Tone reads.
        session.Run(1.2);
        var played = session.Played(Lobby.SpeakersId);
        // Tone reports amplitude, so each remote voice arrives near 0.25: one as the 440 Hz tone,
        // the other as 660 Hz.
        Assert.InRange(Session.Tone(played, 440), 0.24, 0.26);
        Assert.InRange(Session.Tone(played, 660), 0.24, 0.26);
        Assert.All(session.Lobby.Remote, playback => Assert.Equal(0f, Session.Peak(playback.AudioSource.LastOutput)));
        // The local player's own voice is never routed.
        Assert.Equal(2, VoiceRouterRuntime.Router.SourceCount);

        // Player 1's mixer volume at -6 dB halves that voice alone.
        session.Lobby.Mixer.SetFloat("PlayerVolume1", -6.0206f);
        session.Run(1.2);
        played = session.Played(Lobby.SpeakersId);
        // Only the 440 Hz tone halves, so it is Player 1's voice; -6.0206 dB is 20·log10(0.5).
        Assert.InRange(Session.Tone(played, 440), 0.12, 0.13);
        Assert.InRange(Session.Tone(played, 660), 0.24, 0.26);

        session.Entry<float>("Output", "VoiceVolume").Value = 0f;
        session.Run(0.5);
        // The last 4800 floats are the newest 2400 stereo frames, 50 ms at 48 kHz, and they must
        // be silent. The game source stays silent too, so a volume of zero does not trigger
        // fallback.
        Assert.Equal(0f, Session.Peak(session.Played(Lobby.SpeakersId)[^4800..]));
        Assert.Equal(0f, Session.Peak(session.Lobby.Remote[1].AudioSource.LastOutput));
    }

    [Fact]
    public void VoiceFallsBackToTheGameWhileTheDeviceIsGoneAndReturnsWithIt()
    {
        using var session = new Session();
        session.RunUntil(() => session.Runtime.OutputReady);
        var remote = session.Lobby.Remote[0].AudioSource;
        // Dropping Speakers from the list breaks the open output, which logs the warning and hands
        // voice back to the game.
        Session.Audio($"{Lobby.HeadsetId}=Headset Earphone", Lobby.HeadsetId, Lobby.HeadsetId);
        session.RunUntil(() => session.Lobby.Log.Contains("[Warning] Voice output failed; using game output."));
        session.Run(0.2);
        Assert.True(Session.Peak(remote.LastOutput) > 0.2f);

        session.Entry<bool>("General", "FallbackToGameOutput").Value = false;
        session.Run(0.2);
        // With fallback off, a broken output leaves remote voices silent.
        Assert.Equal(0f, Session.Peak(remote.LastOutput));

        Session.Audio($"{Lobby.SpeakersId}=Speakers;{Lobby.HeadsetId}=Headset Earphone", Lobby.SpeakersId, Lobby.HeadsetId);
        session.RunUntil(() => session.Runtime.OutputReady);
        int before = session.Played(Lobby.SpeakersId).Length;
        session.Run(0.5);
        Assert.True(session.Played(Lobby.SpeakersId).Length > before);
        // Once Speakers returns, the output reopens and plays, and the game source is muted again.
        Assert.Equal(0f, Session.Peak(remote.LastOutput));
    }

    [Fact]
    public void SeparationOffLeavesVoiceInTheGameAndClosesTheDevice()
    {
        // The configure callback turns separation off before the runtime starts.
        using var session = new Session(config => config.Bind("General", "Enabled", true).Value = false);
        session.Run(1.2);
        Assert.Contains("[Info] Voice separation disabled.", session.Lobby.Log);
        Assert.False(session.Runtime.OutputReady);
        Assert.Empty(session.Played(Lobby.SpeakersId));
        Assert.True(Session.Peak(session.Lobby.Remote[1].AudioSource.LastOutput) > 0.2f);
    }
}
