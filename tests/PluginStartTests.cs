/*
 * Starts the runtime through the plugin itself, as the game would load it. The test then checks
 * that the runtime reads a saved config, logs readiness without warnings or errors, and tears both
 * runtimes down on quit.
 */
using System;
using System.IO;
using BepInEx.Bootstrap;
using LethalConfig;
using LethalVoiceRouter.Example;
using UnityEngine;
using Xunit;

namespace LethalVoiceRouter.Tests;

public sealed class PluginStartTests
{
    /// <summary>
    /// The plugin's own start: RuntimeHost waits for a scene or frame, and stays stopped once the
    /// game quits, so this runs once per process.
    /// </summary>
    [Fact]
    public void PluginStartsItsRuntimeWithTheSavedConfigAsTheExampleDoes()
    {
        UnityHost.Reset();
        Chainloader.PluginInfos.Clear();
        LethalConfigManager.Clear();
        Session.Audio($"{Lobby.SpeakersId}=Speakers", Lobby.SpeakersId, Lobby.SpeakersId);
        var lobby = new Lobby(Directory.CreateTempSubdirectory("lvr-test-").FullName);
        Directory.CreateDirectory(Path.GetDirectoryName(lobby.ConfigFilePath)!);
        // The saved MaximumQueueMs of 60 must win over the bind default of 100 checked below.
        File.WriteAllText(lobby.ConfigFilePath, "[Output]\nMaximumQueueMs = 60\n");
        var plugin = lobby.LoadPlugin();
        // Loading the plugin alone creates no runtime; the runtime appears once the lobby opens.
        Assert.Null(VoiceRouterRuntime.Instance);
        lobby.Open();
        Assert.NotNull(VoiceRouterRuntime.Instance);
        lobby.Run(TimeSpan.FromSeconds(0.5));
        Assert.Contains("[Info] Lethal Voice Router 0.5.2 ready. Press F8 to open settings.", lobby.Log);
        Assert.Contains("[Info] Voice output ready.", lobby.Log);
        Assert.DoesNotContain(lobby.Log, line => line.StartsWith("[Error]") || line.StartsWith("[Warning]"));
        Assert.Equal(60, plugin.Config.Bind("Output", "MaximumQueueMs", 100).Value);
        // Quit clears both static instances.
        UnityHost.Quit();
        Assert.Null(VoiceRouterRuntime.Instance);
        Assert.Null(ClearVoiceRuntime.Instance);
    }
}
