/*
 * Feeds each remote Dissonance voice playback into its own router stream, with gain and pan that
 * follow the game's audio state. A Harmony postfix on VoicePlayback.Awake attaches a
 * VoiceCaptureFilter, which registers a muted stream when Plugin.Router exists. Each LateUpdate
 * then derives gain from mixer volume parameters, pan from listener geometry and an audibility
 * test, while OnAudioFilterRead hands audio-thread buffers to the stream. A Harmony prefix on
 * SamplePlaybackComponent.OnAudioFilterRead lets the matching filter watch its input for silence.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Dissonance;
using Dissonance.Audio.Playback;
using GameNetcodeStuff;
using HarmonyLib;
using LethalVoiceRouter.Audio;
using UnityEngine;
using UnityEngine.Audio;

namespace LethalVoiceRouter;

/// <summary>
/// The high execution order puts this LateUpdate after scripts with lower order in the same frame.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class VoiceCaptureFilter : MonoBehaviour
{
    private static StartOfRound? playerBindingsRound;
    private static PlayerControllerB[]? playerBindingsPlayers;
    private readonly struct PlayerBinding
    {
        internal PlayerBinding(AudioSource source, int playerIndex) { Source = source; PlayerIndex = playerIndex; }
        internal AudioSource Source { get; }
        internal int PlayerIndex { get; }
    }
    /// <summary>
    /// Null when reflection fails; configuredVolume is then 0, so no stream is ever unmuted.
    /// </summary>
    private static readonly Func<VoicePlayback, float>? PlaybackVolume = CreatePlaybackVolume();
    /// <summary>
    /// Static and shared by every filter: maps each player's playback to that player's voice
    /// AudioSource and client id, rebuilt when the frame, round or player array changes.
    /// </summary>
    private static readonly Dictionary<IVoicePlayback, PlayerBinding> PlayerBindings = new();
    private static int playerBindingsFrame = -1;

    private VoicePlayback? playback;
    private AudioSource? source;
    private VoiceStream? stream;
    private SamplePlaybackComponent? input;
    private DissonanceComms? comms;
    private string? volumeParameter;
    private string? playerName;
    private int inputAudible = 1;
    private int playerIndex = -1;

    internal void Bind(VoicePlayback voicePlayback)
    {
        playback = voicePlayback;
        source = voicePlayback.AudioSource;
        EnsureRegistered();
    }

    private void OnEnable() => EnsureRegistered();

    private void EnsureRegistered()
    {
        // A non-null stream means already registered, so Bind and OnEnable can both call this
        // without registering twice.
        if (!isActiveAndEnabled || stream is not null || Plugin.Router is null) return;
        if (playback is null) playback = GetComponent<VoicePlayback>();
        source = GetComponent<AudioSource>();
        if (playback == null || source == null) return;
        input = GetComponent<SamplePlaybackComponent>();
        if (input == null) return;
        VoiceStream registered = Plugin.Router.RegisterSource();
        registered.Muted = true;
        registered.Gain = 0;
        // Written only after Muted and Gain are set, so the audio thread's volatile read sees a
        // stream that is already silent.
        Volatile.Write(ref stream, registered);
        Volatile.Write(ref inputAudible, 1);
        VoiceInputPatch.Track(input, this);
        comms = FindObjectOfType<DissonanceComms>();
    }

    private void LateUpdate()
    {
        if (stream is null) return;
        if (source == null || playback == null) { stream.Muted = true; return; }
        // The local player's own playback gets no stream; after disposal LateUpdate exits early
        // until OnEnable or Bind registers again.
        if (comms != null && playback.PlayerName == comms.LocalPlayerName)
        {
            stream.Dispose(); stream = null; return;
        }
        if (playerName != playback.PlayerName)
        {
            stream.Muted = true;
            playerName = playback.PlayerName;
            volumeParameter = null;
            playerIndex = -1;
        }
        StartOfRound? round = StartOfRound.Instance;
        int currentPlayerIndex = FindPlayerIndex(round, source, playback);
        if (playerIndex != currentPlayerIndex)
        {
            stream.Muted = true;
            playerIndex = currentPlayerIndex;
            volumeParameter = currentPlayerIndex >= 0 ? $"PlayerVolume{currentPlayerIndex}" : null;
        }

        AudioListener? listener = round == null ? null : round.audioListener;
        if (listener == null || !listener.isActiveAndEnabled) listener = FindObjectOfType<AudioListener>();
        float gain = 1;
        float pan = listener == null ? source.panStereo : SpatialPan(source, listener);
        AudioMixerGroup? group = source.outputAudioMixerGroup;
        if (group != null)
        {
            AudioMixer mixer = group.audioMixer;
            // Mixer values are decibels, and 10^(dB/20) turns them into amplitude factors that
            // multiply: 0 dB gives 1, -6 dB about 0.5, so -6 dB on both parameters gives about
            // 0.25.
            if (volumeParameter is not null && mixer.GetFloat(volumeParameter, out float player))
                gain *= Mathf.Pow(10, player / 20);
            if (mixer.GetFloat("DiageticVolume", out float diagetic))
                gain *= Mathf.Pow(10, diagetic / 20);
        }
        float configuredVolume = PlaybackVolume?.Invoke(playback) ?? 0;
        float[]? playerVoiceVolumes = SoundManager.Instance == null ? null : SoundManager.Instance.playerVoiceVolumes;
        bool playerVoiceSilenced = playerVoiceVolumes != null && playerIndex >= 0
            && playerIndex < playerVoiceVolumes.Length && playerVoiceVolumes[playerIndex] <= -70f;
        // Every condition must hold; while a round exists, a playback that matches no player stays
        // muted, and an infinite gain or volume is rejected.
        bool playbackAudible = !source.mute && source.volume > 0
            && listener != null && listener.isActiveAndEnabled && !playerVoiceSilenced
            && (round == null || playerIndex >= 0)
            && (source.ignoreListenerVolume || AudioListener.volume > 0) && (source.ignoreListenerPause || !AudioListener.pause)
            && InputAudible && source.isActiveAndEnabled && playback.isActiveAndEnabled
            && !string.IsNullOrEmpty(playerName) && configuredVolume > 0 && !float.IsInfinity(configuredVolume)
            && gain > 0 && !float.IsInfinity(gain);
        // An inaudible stream is muted before gain and pan change, and an audible one is unmuted
        // only after they are set.
        if (!playbackAudible) stream.Muted = true;
        stream.Gain = gain;
        stream.Pan = pan;
        if (playbackAudible) stream.Muted = false;
    }

    /// <summary>
    /// Returns the client id of the player whose playback is this one and whose voice AudioSource
    /// is this same source, or -1 when there is no round, no player array or no such match.
    /// </summary>
    private static int FindPlayerIndex(StartOfRound? round, AudioSource audioSource, VoicePlayback voicePlayback)
    {
        if (round == null) return -1;
        PlayerControllerB[]? players = round.allPlayerScripts;
        if (players == null) return -1;
        // Rebuild once per frame.
        if (playerBindingsFrame != Time.frameCount || !ReferenceEquals(playerBindingsRound, round) || playerBindingsPlayers != players)
        {
            PlayerBindings.Clear();
            foreach (PlayerControllerB player in players)
            {
                // Skips slots with no controlled or dead player, no voice source or state, and ids
                // above int.MaxValue, so the cast below cannot overflow.
                if (player == null || (!player.isPlayerControlled && !player.isPlayerDead)
                    || player.currentVoiceChatAudioSource == null || player.voicePlayerState == null
                    || player.playerClientId > int.MaxValue) continue;
                IVoicePlayback? playerPlayback = player.voicePlayerState.Playback;
                if (playerPlayback != null) PlayerBindings[playerPlayback] = new(player.currentVoiceChatAudioSource, (int)player.playerClientId);
            }
            playerBindingsRound = round;
            playerBindingsPlayers = players;
            playerBindingsFrame = Time.frameCount;
        }
        if (!PlayerBindings.TryGetValue(voicePlayback, out PlayerBinding binding) || !ReferenceEquals(binding.Source, audioSource)) return -1;
        return binding.PlayerIndex;
    }

    private static float SpatialPan(AudioSource audioSource, AudioListener listener)
    {
        float blend = Mathf.Clamp01(audioSource.spatialBlend), original = Mathf.Clamp(audioSource.panStereo, -1, 1);
        Vector3 offset = audioSource.transform.position - listener.transform.position;
        float distance = offset.magnitude;
        // lateral is the cosine between the listener's right axis and the direction to the source:
        // 1 directly right, -1 left, 0 ahead or behind, and 0 when the positions nearly coincide,
        // avoiding a divide by zero.
        float lateral = distance > 0.0001f ? Mathf.Clamp(Vector3.Dot(listener.transform.right, offset / distance), -1, 1) : 0;
        return SpatialAudioMath.Pan(original, lateral, blend);
    }

    internal bool InputAudible => Volatile.Read(ref inputAudible) != 0;

    /// <summary>
    /// Called from the input patch on the audio thread; any finite non-zero sample marks the buffer
    /// audible, while an empty buffer or one holding only zeros, NaN or infinities counts as silent
    /// and discards the stream's buffered audio.
    /// </summary>
    internal void ObserveInput(float[] data)
    {
        bool audible = false;
        foreach (float sample in data)
            if (sample != 0 && !float.IsNaN(sample) && !float.IsInfinity(sample)) { audible = true; break; }
        if (!audible) Volatile.Read(ref stream)?.DiscardBufferedAudio();
        Volatile.Write(ref inputAudible, audible ? 1 : 0);
    }

    /// <summary>
    /// The volume interface is found by name and read through a compiled expression; a missing
    /// type, property or getter throws into the catch, which yields null.
    /// </summary>
    private static Func<VoicePlayback, float>? CreatePlaybackVolume()
    {
        try
        {
            Type provider = typeof(VoicePlayback).Assembly.GetType("Dissonance.Audio.Playback.IVolumeProvider", true)!;
            MethodInfo targetVolume = provider.GetProperty("TargetVolume")!.GetGetMethod()!;
            ParameterExpression playback = Expression.Parameter(typeof(VoicePlayback), "playback");
            return Expression.Lambda<Func<VoicePlayback, float>>(
                Expression.Call(Expression.Convert(playback, provider), targetVolume), playback).Compile();
        }
        catch { Debug.LogError("Playback volume is unavailable; separate voice output is disabled."); return null; }
    }

    /// <summary>
    /// Runs on Unity's audio thread, hence the volatile read of a stream the main thread may
    /// dispose and clear.
    /// </summary>
    private void OnAudioFilterRead(float[] data, int channels)
        => Volatile.Read(ref stream)?.Process(data, channels);

    /// <summary>
    /// Resetting every field lets a later OnEnable register a fresh stream and rediscover the
    /// player.
    /// </summary>
    private void OnDisable()
    {
        if (input != null) VoiceInputPatch.Untrack(input);
        input = null;
        stream?.Dispose();
        stream = null;
        volumeParameter = null;
        playerName = null;
        playerIndex = -1;
    }

    private void OnDestroy() => OnDisable();
}

[HarmonyPatch(typeof(SamplePlaybackComponent), "OnAudioFilterRead")]
internal static class VoiceInputPatch
{
    private static readonly ConditionalWeakTable<SamplePlaybackComponent, VoiceCaptureFilter> Filters = new();

    internal static void Track(SamplePlaybackComponent input, VoiceCaptureFilter filter)
    {
        // Remove comes first because Add throws on an existing key, so a re-registered filter
        // replaces the old one.
        Filters.Remove(input);
        Filters.Add(input, filter);
    }

    internal static void Untrack(SamplePlaybackComponent input) => Filters.Remove(input);

    [HarmonyPrefix]
    private static void Prefix(SamplePlaybackComponent __instance, float[] data)
    {
        if (Filters.TryGetValue(__instance, out VoiceCaptureFilter? filter)) filter.ObserveInput(data);
    }
}

[HarmonyPatch(typeof(VoicePlayback), "Awake")]
internal static class VoicePlaybackPatch
{
    [HarmonyPostfix]
    private static void Postfix(VoicePlayback __instance) => Attach(__instance);

    /// <summary>
    /// Reuses an existing filter so repeated Awake calls do not stack components; Bind then
    /// registers the stream.
    /// </summary>
    internal static void Attach(VoicePlayback playback)
    {
        if (Plugin.Router is null) return;
        VoiceCaptureFilter? filter = playback.GetComponent<VoiceCaptureFilter>();
        if (filter == null) filter = playback.gameObject.AddComponent<VoiceCaptureFilter>();
        filter.Bind(playback);
    }
}
