/*
 * Owns the single runtime instance that switches the voice patches on and off. Start binds the
 * config entries and publishes the instance. Only when Enabled was true at startup does it prepare
 * the patches, verify Opus, install the patches and then set the active flag. Patched code reads
 * Active, TargetBitrate and UseFec through volatile reads, and it reports failures, encoder
 * readbacks and dropped packets back here. Update handles the failure clean-up and logging, and
 * Dispose clears the flag, restores native settings and removes the patches.
 */
using System;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Dissonance;
using HarmonyLib;

namespace LethalVoiceRouter;

internal sealed class ClearVoiceRuntime : IDisposable
{
    private static ClearVoiceRuntime instance;
    private readonly ManualLogSource logger;
    private readonly bool enabledAtStartup;
    private Harmony harmony;
    /// <summary>
    /// These are ints rather than bools so they work with Volatile. Only actualFec starts at -1,
    /// meaning no encoder has reported yet; the others start at zero.
    /// </summary>
    private int active, targetBitrate, useFec, actualBitrate, actualFec = -1;
    private long droppedPackets;
    private string failure;
    private bool failureHandled, packetDropWarningLogged, disposed;

    internal static ClearVoiceRuntime Instance => Volatile.Read(ref instance);
    internal static bool Active { get { var runtime = Instance; return runtime != null && Volatile.Read(ref runtime.active) != 0; } }
    /// <summary>
    /// Without an instance, the defaults are 300000 bits per second and FEC on.
    /// </summary>
    internal static int TargetBitrate => Instance is { } runtime ? Volatile.Read(ref runtime.targetBitrate) : 300000;
    internal static bool UseFec => Instance is not { } runtime || Volatile.Read(ref runtime.useFec) != 0;

    internal ConfigEntry<bool> Enabled { get; }
    internal ConfigEntry<int> BitrateKbps { get; }
    internal ConfigEntry<bool> FecEnabled { get; }
    /// <summary>
    /// Patches are installed only at startup, so toggling Enabled at run time only flags that a
    /// restart is needed.
    /// </summary>
    internal bool RestartPending => Enabled.Value != enabledAtStartup;
    internal int ActualBitrate => Volatile.Read(ref actualBitrate);
    internal int ActualFec => Volatile.Read(ref actualFec);
    internal long DroppedPackets => Interlocked.Read(ref droppedPackets);
    internal string Failure => Volatile.Read(ref failure);

    private ClearVoiceRuntime(ConfigFile config, ManualLogSource logger)
    {
        this.logger = logger;
        Enabled = config.Bind("ClearVoice", "Enabled", false,
            "Enable Clear Voice. Requires a game restart and works independently of voice output separation.");
        BitrateKbps = config.Bind("ClearVoice", "BitrateKbps", 300,
            new ConfigDescription("Target mono Opus bitrate in kbps. Actual traffic varies with input, VBR, FEC and packet limits.", new AcceptableValueRange<int>(6, 300)));
        FecEnabled = config.Bind("ClearVoice", "FecEnabled", true,
            "Enable send FEC and receive FEC recovery attempts for Clear Voice. Packet loss concealment (PLC) remains enabled when false.");
        enabledAtStartup = Enabled.Value;
        ReadSettings();
        BitrateKbps.SettingChanged += SettingsChanged;
        FecEnabled.SettingChanged += SettingsChanged;
    }

    /// <summary>Prepare all Opus/method bindings before installing patches; startup fails closed on any mismatch.</summary>
    internal static void Start(ConfigFile config, ManualLogSource logger)
    {
        // A second call keeps the existing instance and ignores the new config and logger.
        if (Instance != null) return;
        var runtime = new ClearVoiceRuntime(config, logger);
        // Published before the enabled check, so status and config stay available when the feature
        // is off.
        Volatile.Write(ref instance, runtime);
        if (!runtime.enabledAtStartup) return;
        // Any exception in these steps records the failure and runs the clean-up at once, without
        // waiting for Update.
        try
        {
            ClearVoicePatches.Prepare();
            ClearVoiceOpus.Verify();
            runtime.harmony = new Harmony(Plugin.PluginId + ".ClearVoice");
            ClearVoicePatches.Install(runtime.harmony);
            // Active is set only after every step has succeeded, so no hook acts on a partly
            // installed set.
            Volatile.Write(ref runtime.active, 1);
            logger.LogInfo($"Clear Voice enabled ({runtime.BitrateKbps.Value} kbps, FEC {(runtime.FecEnabled.Value ? "on" : "off")}).");
        }
        catch (Exception exception) { runtime.Fail(exception); runtime.HandleFailure(); }
    }

    private void SettingsChanged(object sender, EventArgs args) => ReadSettings();

    private void ReadSettings()
    {
        // Config is in kbps and the encoder takes bits per second, so 64 becomes 64000. The
        // declared range keeps the result between 6000 and 300000.
        Volatile.Write(ref targetBitrate, BitrateKbps.Value * 1000);
        Volatile.Write(ref useFec, FecEnabled.Value ? 1 : 0);
    }

    internal void ObserveEncoder(int bitrate, bool fec)
    {
        Volatile.Write(ref actualBitrate, bitrate);
        Volatile.Write(ref actualFec, fec ? 1 : 0);
    }

    internal void PacketDropped() => Interlocked.Increment(ref droppedPackets);

    internal void Fail(Exception exception)
    {
        // Only the first failure message is kept, but every call clears the active flag.
        Interlocked.CompareExchange(ref failure, exception.GetBaseException().Message, null);
        Volatile.Write(ref active, 0);
    }

    internal void Update()
    {
        if (disposed) return;
        // Fail only records the failure. The restore, the unpatching and the microphone capture
        // reset on every DissonanceComms happen here, on the thread that calls Update.
        if (Failure != null && !failureHandled)
        {
            HandleFailure();
            foreach (var comms in UnityEngine.Object.FindObjectsOfType<DissonanceComms>()) comms.ResetMicrophoneCapture();
        }
        if (DroppedPackets > 0 && !packetDropWarningLogged)
        {
            // Logged once per runtime, however many packets are dropped.
            packetDropWarningLogged = true;
            logger.LogWarning("Clear Voice dropped oversized voice frames.");
        }
    }

    private void HandleFailure()
    {
        // Marked as handled first, so the clean-up runs only once.
        failureHandled = true;
        try { ClearVoicePatches.Restore(); }
        catch { logger.LogWarning("Clear Voice settings could not be restored."); }
        harmony?.UnpatchSelf();
        harmony = null;
        logger.LogError("Clear Voice failed; feature disabled.");
    }

    internal string Status()
    {
        if (Failure != null) return "PATCH FAILED / Original voice / See log";
        // Failure text takes precedence over the active and restart-pending text.
        return (Active ? "CLEAR VOICE ACTIVE" : "CLEAR VOICE OFF / Original voice") + (RestartPending ? " / Restart to apply change" : "");
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // The flag is cleared before restoring, so hooks stop reapplying settings while the
        // originals are written back.
        Volatile.Write(ref active, 0);
        BitrateKbps.SettingChanged -= SettingsChanged;
        FecEnabled.SettingChanged -= SettingsChanged;
        try { ClearVoicePatches.Restore(); }
        catch { logger.LogWarning("Clear Voice patches could not be restored during shutdown."); }
        harmony?.UnpatchSelf();
        // Clears the static instance only if it still points at this runtime.
        Interlocked.CompareExchange(ref instance, null, this);
    }
}
