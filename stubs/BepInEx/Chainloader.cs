// Stand-in for BepInEx.Bootstrap.Chainloader: the table of loaded plugins, filled by the host.
using System.Collections.Generic;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    /// <summary>Loaded plugins by GUID; the host adds an entry for each plugin it "loads".</summary>
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
}
