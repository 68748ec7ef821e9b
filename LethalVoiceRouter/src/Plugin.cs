/*
 * Starts the Clear Voice runtime, then arranges for the voice router runtime to be created on a
 * persistent GameObject once Unity is loading scenes and rendering. RuntimeHost keeps the config
 * and logger in static fields and retries creation on every scene load and before each render
 * until an instance exists. On quit, or after one failed initialization, it unhooks all three
 * events and disposes the Clear Voice instance.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using LethalVoiceRouter.Audio;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace LethalVoiceRouter;
[BepInPlugin(PluginId, "Lethal Voice Router", Version)]
[BepInProcess("Lethal Company.exe")]
[BepInDependency("ainavt.lc.lethalconfig", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("asta.light.LCKR", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginId = "io.lethalloopback", Version = "0.5.2";
    internal static VoiceRouter? Router => VoiceRouterRuntime.Router;

    private void Awake()
    {
        ClearVoiceRuntime.Start(Config, Logger);
        RuntimeHost.Start(Config, Logger);
    }
}

internal static class RuntimeHost
{
    private static ConfigFile? configuration;
    private static ManualLogSource? logger;
    /// <summary>
    /// Set by Stop and never cleared, so once stopped no later event can create the runtime again.
    /// </summary>
    private static bool stopping;

    internal static void Start(ConfigFile config, ManualLogSource logSource)
    {
        configuration = config;
        logger = logSource;
        SceneManager.sceneLoaded += SceneLoaded;
        Application.onBeforeRender += EnsureStarted;
        Application.quitting += Stop;
    }

    private static void SceneLoaded(Scene scene, LoadSceneMode mode) => EnsureStarted();

    private static void EnsureStarted()
    {
        if (stopping || configuration is null || logger is null || VoiceRouterRuntime.Instance != null) return;
        GameObject host = new("LethalVoiceRouter.Runtime");
        // Keeps the host alive across scene loads, so Instance stays non-null and each later
        // per-frame check returns early.
        UnityEngine.Object.DontDestroyOnLoad(host);
        try { host.AddComponent<VoiceRouterRuntime>().Initialize(configuration, logger); }
        catch (Exception exception)
        {
            UnityEngine.Object.Destroy(host);
            logger.LogError($"Runtime initialization failed ({exception.GetType().Name}).");
            // Stopping here keeps onBeforeRender from retrying a failing initialization on every
            // frame.
            Stop();
        }
    }

    private static void Stop()
    {
        stopping = true;
        SceneManager.sceneLoaded -= SceneLoaded;
        Application.onBeforeRender -= EnsureStarted;
        Application.quitting -= Stop;
        ClearVoiceRuntime.Instance?.Dispose();
    }
}
