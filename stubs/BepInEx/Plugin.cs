// Stand-in for BepInEx's plugin types: BaseUnityPlugin, the plugin attributes, Paths and PluginInfo.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

/// <summary>A plugin is a MonoBehaviour whose config file and log source come from its [BepInPlugin].</summary>
public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        var metadata = GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException($"{GetType().Name} has no [BepInPlugin] attribute.");
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        Logger = new ManualLogSource(metadata.Name);
    }

    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin(string guid, string name, string version) : Attribute
{
    public string GUID { get; } = guid;
    public string Name { get; } = name;
    public string Version { get; } = version;
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInProcess(string processName) : Attribute
{
    public string ProcessName { get; } = processName;
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency(string dependencyGuid, BepInDependency.DependencyFlags flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
{
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

    public string DependencyGUID { get; } = dependencyGuid;
    public DependencyFlags Flags { get; } = flags;
}

public static class Paths
{
    /// <summary>The folder of the plugins' .cfg files; BepInEx/config under the game folder.</summary>
    public static string ConfigPath { get; private set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");

    /// <summary>Host side: the loader decides where the game folder is.</summary>
    public static void SetConfigPath(string path) => ConfigPath = Path.GetFullPath(path);
}

/// <summary>What the chainloader knows of a loaded plugin.</summary>
public sealed class PluginInfo(BepInPlugin metadata, BaseUnityPlugin? instance)
{
    public BepInPlugin Metadata { get; } = metadata;
    public BaseUnityPlugin? Instance { get; } = instance;
}
