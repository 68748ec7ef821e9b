using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Dissonance;
using Dissonance.Audio.Playback;
using Dissonance.Integrations.Unity_NFGO;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Audio;

namespace LethalVoiceRouter.Example;

/// <summary>
/// The host's side of a default lobby: the Windows audio endpoints and microphone the stand-ins
/// offer, BepInEx's loading of the plugin, and the game's voice chat with two remote players.
/// </summary>
public sealed class Lobby
{
    public const string SpeakersId = "{0.0.0.00000000}.{speakers}", HeadsetId = "{0.0.0.00000000}.{headset}";
    public const string Microphone = "Desk Microphone";
    private static readonly float[] Tones = [440f, 660f];
    private readonly List<string> log = new();
    private long sample;

    public Lobby(string gameFolder)
    {
        GameFolder = gameFolder;
        AudioFolder = Path.Combine(gameFolder, "audio");
        Directory.CreateDirectory(AudioFolder);
        // The Windows audio stand-in reads these on every call; values the caller set are kept.
        Default("LVR_AUDIO_ENDPOINTS", $"{SpeakersId}=Speakers;{HeadsetId}=Headset Earphone");
        Default("LVR_AUDIO_DEFAULT", SpeakersId);
        Default("LVR_AUDIO_COMMUNICATIONS", HeadsetId);
        Setting("LVR_AUDIO_DIR", AudioFolder);
        UnityHost.AddMicrophone(Microphone, time => 0.3f * MathF.Sin(2 * MathF.PI * 220 * (float)time));
        Paths.SetConfigPath(Path.Combine(gameFolder, "BepInEx", "config"));
        ManualLogSource.Logged += (_, line) => { lock (log) log.Add($"[{line.Level}] {line.Data}"); };
    }

    public string GameFolder { get; }
    public string AudioFolder { get; }
    public string ConfigFilePath => Path.Combine(Paths.ConfigPath, Plugin.PluginId + ".cfg");
    public string[] Log { get { lock (log) return log.ToArray(); } }
    public DissonanceComms Comms { get; private set; } = null!;
    public VoicePlayback[] Remote { get; private set; } = [];
    public AudioMixer Mixer { get; } = new("Diagetic");

    private static void Default(string name, string value)
    {
        if (Environment.GetEnvironmentVariable(name) == null) Setting(name, value);
    }

    /// <summary>
    /// Sets a stand-in's setting for the native side too: .NET keeps its own copy of the
    /// environment, which C code does not see.
    /// </summary>
    public static void Setting(string name, string? value)
    {
        Environment.SetEnvironmentVariable(name, value);
        if (value == null) unsetenv(name);
        else setenv(name, value, 1);
    }

    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int unsetenv(string name);

    public void LoadLethalConfig() =>
        Chainloader.PluginInfos["ainavt.lc.lethalconfig"] = new PluginInfo(new BepInPlugin("ainavt.lc.lethalconfig", "LethalConfig", "1.4.0"), null);

    /// <summary>
    /// BepInEx's part: LethalConfig counts as loaded, and Plugin goes on a GameObject as the
    /// chainloader does it.
    /// </summary>
    public Plugin LoadPlugin()
    {
        LoadLethalConfig();
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        var plugin = manager.AddComponent<Plugin>();
        Chainloader.PluginInfos[Plugin.PluginId] = new PluginInfo(new BepInPlugin(Plugin.PluginId, "Lethal Voice Router", Plugin.Version), plugin);
        return plugin;
    }

    /// <summary>
    /// Loads the game scene and creates a lobby's voice chat: the local player's comms and one
    /// voice playback per remote player, each with its player script and mixer volume.
    /// </summary>
    public void Open()
    {
        UnityHost.LoadScene("SampleSceneRelay");
        var mixer = Mixer;
        mixer.SetFloat("DiageticVolume", 0);
        var group = new AudioMixerGroup(mixer, "Voice");
        var listener = new GameObject("Camera").AddComponent<AudioListener>();
        new GameObject("SoundManager").AddComponent<SoundManager>();
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.audioListener = listener;
        var players = new PlayerControllerB[Tones.Length + 1];
        for (int index = 0; index < players.Length; index++)
        {
            players[index] = new GameObject($"Player{index}").AddComponent<PlayerControllerB>();
            players[index].playerClientId = (ulong)index;
            players[index].isPlayerControlled = true;
        }
        round.allPlayerScripts = players;
        var network = new GameObject("NetworkManager").AddComponent<GameNetworkManager>();
        network.localPlayerController = players[0];
        network.currentLobby = 1;
        var comms = new GameObject("DissonanceSetup", typeof(NfgoCommsNetwork)).AddComponent<DissonanceComms>();
        comms.LocalPlayerName = "Player0";
        comms.IsNetworkInitialized = true;
        Comms = comms;
        Remote = new VoicePlayback[Tones.Length];
        for (int index = 0; index < Tones.Length; index++)
        {
            var voice = new GameObject($"Player{index + 1} voice", typeof(AudioSource), typeof(SamplePlaybackComponent));
            voice.transform.position = new Vector3(index == 0 ? -2 : 2, 0, 0);
            var playback = voice.AddComponent<VoicePlayback>();
            playback.PlayerName = $"Player{index + 1}";
            playback.AudioSource.outputAudioMixerGroup = group;
            playback.AudioSource.spatialBlend = 1;
            mixer.SetFloat($"PlayerVolume{index + 1}", 0);
            players[index + 1].currentVoiceChatAudioSource = playback.AudioSource;
            players[index + 1].voicePlayerState = new VoicePlayerState { Playback = playback };
            Remote[index] = playback;
        }
    }

    /// <summary>
    /// Runs frames and the audio step in real time, each remote player speaking its own tone.
    /// </summary>
    public void Run(TimeSpan duration)
    {
        const int Frames = 800;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (int frame = 0; clock.Elapsed < duration; frame++)
        {
            for (int index = 0; index < Remote.Length; index++)
            {
                var tone = new float[Frames];
                for (int offset = 0; offset < Frames; offset++)
                    tone[offset] = 0.25f * MathF.Sin(2 * MathF.PI * Tones[index] * (sample + offset) / 48000f);
                if (Remote[index]) Remote[index].GetComponent<SamplePlaybackComponent>().Enqueue(tone);
            }
            sample += Frames;
            UnityHost.Frame();
            UnityHost.Audio(Frames);
            var wait = TimeSpan.FromSeconds((frame + 1) / 60.0) - clock.Elapsed;
            if (wait > TimeSpan.Zero) System.Threading.Thread.Sleep(wait);
        }
    }
}
