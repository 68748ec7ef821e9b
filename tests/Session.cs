using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using LethalConfig;
using LethalVoiceRouter.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LethalVoiceRouter.Tests;

/// <summary>
/// A fresh engine and lobby with the runtime started as RuntimeHost starts it (the plugin's own
/// start runs once per process, so only PluginStartTests goes through Plugin itself).
/// </summary>
internal sealed class Session : IDisposable
{
    internal Session(Action<ConfigFile>? configure = null, string? endpoints = null, bool lethalConfig = false)
    {
        UnityHost.Reset();
        Chainloader.PluginInfos.Clear();
        LethalConfigManager.Clear();
        Audio(endpoints ?? $"{Lobby.SpeakersId}=Speakers;{Lobby.HeadsetId}=Headset Earphone", Lobby.SpeakersId, Lobby.HeadsetId);
        Lobby = new Lobby(Directory.CreateTempSubdirectory("lvr-test-").FullName);
        if (lethalConfig) Lobby.LoadLethalConfig();
        Config = new ConfigFile(Lobby.ConfigFilePath, true);
        configure?.Invoke(Config);
        var log = new ManualLogSource("Lethal Voice Router");
        ClearVoiceRuntime.Start(Config, log);
        var host = new GameObject("LethalVoiceRouter.Runtime");
        UnityEngine.Object.DontDestroyOnLoad(host);
        Runtime = host.AddComponent<VoiceRouterRuntime>();
        Runtime.Initialize(Config, log);
        Lobby.Open();
    }

    internal Lobby Lobby { get; }
    internal ConfigFile Config { get; }
    internal VoiceRouterRuntime Runtime { get; }

    internal static void Audio(string endpoints, string? defaultId, string? communicationsId)
    {
        Lobby.Setting("LVR_AUDIO_ENDPOINTS", endpoints);
        Lobby.Setting("LVR_AUDIO_DEFAULT", defaultId);
        Lobby.Setting("LVR_AUDIO_COMMUNICATIONS", communicationsId);
        Lobby.Setting("LVR_AUDIO_SESSIONLESS", null);
    }

    internal void Run(double seconds) => Lobby.Run(TimeSpan.FromSeconds(seconds));

    internal ConfigEntry<T> Entry<T>(string section, string key) => Config.Bind(section, key, default(T)!);

    /// <summary>
    /// Runs frames until the condition holds, failing after the given time.
    /// </summary>
    internal void RunUntil(Func<bool> condition, double seconds = 5)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!condition()) { Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out"); Run(0.05); }
    }

    /// <summary>
    /// The float stereo samples an endpoint of the Windows audio stand-in has played so far.
    /// </summary>
    internal float[] Played(string endpointId)
    {
        var path = Path.Combine(Lobby.AudioFolder, endpointId + ".f32");
        if (!File.Exists(path)) return [];
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var bytes = new byte[stream.Length - stream.Length % 4];
        stream.ReadExactly(bytes);
        return System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(bytes).ToArray();
    }

    /// <summary>
    /// Amplitude of one frequency in the left channel: the largest over the newest half second's
    /// 50 ms blocks, as the voice output may skip a few frames where a block gets cut.
    /// </summary>
    internal static double Tone(float[] stereo, double hertz)
    {
        double best = 0;
        for (int start = stereo.Length - 4800; start >= 0 && start >= stereo.Length - 48000; start -= 4800)
        {
            double real = 0, imaginary = 0;
            for (int frame = 0; frame < 2400; frame++)
            {
                double phase = 2 * Math.PI * hertz * frame / 48000, sample = stereo[start + 2 * frame];
                real += sample * Math.Cos(phase);
                imaginary += sample * Math.Sin(phase);
            }
            best = Math.Max(best, 2 * Math.Sqrt(real * real + imaginary * imaginary) / 2400);
        }
        return best;
    }

    internal static float Peak(float[]? samples) => samples == null || samples.Length == 0 ? 0 : samples.Max(Math.Abs);

    public void Dispose()
    {
        UnityHost.Quit();
        ClearVoiceRuntime.Instance?.Dispose();
    }
}
