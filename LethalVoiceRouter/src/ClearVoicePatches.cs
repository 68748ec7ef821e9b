/*
 * Hooks voice library methods with Harmony. While the runtime reports Active, outgoing Opus frames
 * use the configured bitrate and FEC at complexity 10, and receive-side FEC follows the same
 * setting. The denoise, echo and background-removal settings are overridden, the RNNoise stage is
 * skipped, frames use the small size, sends over the packet budget lose their destinations, and a
 * constant in OccludeAudio is raised. Prepare resolves every private type, field and method by
 * name and records the patch list, so it must run before Install. Encoder and decoder states
 * remember the native settings they found and are tracked weakly, and Restore puts those settings
 * back. Each hook that changes behaviour checks Active on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Dissonance;
using Dissonance.Audio.Capture;
using Dissonance.Audio.Codecs.Opus;
using Dissonance.Audio.Playback;
using Dissonance.Config;
using Dissonance.Integrations.Unity_NFGO;
using Dissonance.Networking.Client;
using HarmonyLib;
using UnityEngine;

namespace LethalVoiceRouter;

internal static class ClearVoicePatches
{
    /// <summary>
    /// Keyed weakly by the native encoder and decoder objects, so an entry lives only as long as
    /// its key, with one state per object.
    /// </summary>
    private static readonly ConditionalWeakTable<object, EncoderState> Encoders = [];
    private static readonly ConditionalWeakTable<object, DecoderState> Decoders = [];
    /// <summary>
    /// Weak references let Restore reach every live state without keeping old encoders or decoders
    /// alive. Track prunes the dead entries.
    /// </summary>
    private static readonly List<WeakReference<IRestorable>> States = [];
    /// <summary>
    /// Filled by Prepare and consumed by Install. The strings name methods of this class, and null
    /// means no patch of that kind.
    /// </summary>
    private static readonly List<(MethodBase Target, string Prefix, string Postfix, string Finalizer)> Targets = [];
    /// <summary>
    /// Compiled accessors for private fields of the voice library. Prepare sets them before any
    /// patch that uses them is installed.
    /// </summary>
    private static Func<object, object> encoderHolder;
    private static Func<object, object> holderGate;
    private static Func<object, IntPtr> holderValue;
    private static Func<object, bool> decoderFec;
    private static Action<object, bool> setDecoderFec;
    private static MethodInfo occludeUpdate;
    /// <summary>
    /// Per-thread, so concurrent capture threads never share the copy that AnalyzeCopy hands to the
    /// preprocessor.
    /// </summary>
    [ThreadStatic] private static float[] vadScratch;
    /// <summary>
    /// Per-thread byte count of the frame being sent. BeginSend sets it and CheckPacketBudget reads
    /// it. A value of -1 means the send began while the feature was off, so no budget check
    /// applies.
    /// </summary>
    [ThreadStatic] private static int sendingBytes;

    internal static void Prepare()
    {
        // Cleared first so that calling Prepare again does not register each patch twice.
        Targets.Clear();
        var dissonance = typeof(DissonanceComms).Assembly;
        var encoder = RequireType(dissonance, "Dissonance.Audio.Codecs.Opus.OpusEncoder");
        var native = RequireType(dissonance, "Dissonance.Audio.Codecs.Opus.OpusNative+OpusEncoder");
        var nativeDecoder = RequireType(dissonance, "Dissonance.Audio.Codecs.Opus.OpusNative+OpusDecoder");
        var webRtc = RequireType(dissonance, "Dissonance.Audio.Capture.WebRtcPreprocessingPipeline+WebRtcPreprocessor");
        var rnnoise = RequireType(dissonance, "Dissonance.Audio.Capture.WebRtcPreprocessingPipeline+RnnoisePreprocessor");
        var connection = RequireType(typeof(GameNetworkManager).Assembly, "Dissonance.Integrations.Unity_NFGO.NfgoConn");
        // The sender is generic over the connection type, so it is closed over NfgoConn here to
        // get concrete methods that Harmony can patch.
        var sender = RequireType(dissonance, "Dissonance.Networking.Client.VoiceSender`1").MakeGenericType(connection);

        // The native encoder keeps its handle inside a holder object that carries a lock object
        // and an IntPtr. EncoderState reads both through these getters and locks that same object.
        var holder = RequireField(native, "_encoder");
        encoderHolder = Getter<object>(holder);
        holderGate = Getter<object>(RequireField(holder.FieldType, "_lockObject"));
        holderValue = Getter<IntPtr>(RequireField(holder.FieldType, "_value"));
        // The decoder's FEC flag is reached through the auto-property's backing field. It is read
        // once to save the original value and then written on each decode.
        var fec = RequireField(nativeDecoder, "<EnableForwardErrorCorrection>k__BackingField");
        decoderFec = Getter<bool>(fec);
        setDecoderFec = Setter<bool>(fec);
        occludeUpdate = RequireMethod(typeof(OccludeAudio), "Update", 0);

        // Postfix on the three-argument constructor, so the native encoder already exists when
        // EncoderCreated records and adjusts it.
        Add(encoder.GetConstructor(new[] { typeof(AudioQuality), typeof(FrameSize), typeof(bool) }) ??
            throw new MissingMethodException(encoder.FullName, ".ctor"), null, nameof(EncoderCreated));
        Add(RequireMethod(native, "EncodeFloats", 2), nameof(EncodePrefix));
        Add(RequireMethod(nativeDecoder, "DecodeFloats", 2), nameof(DecodePrefix));
        Add(RequireMethod(webRtc, "Process", 5), nameof(AnalyzeCopy));
        Add(RequireMethod(rnnoise, "Process", 3), nameof(SkipProcessing));
        Add(RequireMethod(rnnoise, "Reset", 0), nameof(SkipProcessing));
        Add(RequireMethod(typeof(VoiceSettings), "get_DenoiseAmount", 0), null, nameof(NoiseSuppression));
        Add(RequireMethod(typeof(VoiceSettings), "get_BackgroundSoundRemovalEnabled", 0), null, nameof(BackgroundRemoval));
        Add(RequireMethod(typeof(VoiceSettings), "get_AecSuppressionAmount", 0), null, nameof(EchoSuppression));
        Add(RequireMethod(typeof(VoiceSettings), "get_AecmRoutingMode", 0), null, nameof(MobileEchoSuppression));
        Add(RequireMethod(typeof(VoiceSettings), "get_FrameSize", 0), null, nameof(FrameLength));
        // Send gets a prefix and a finalizer, so the per-thread byte count is set for the duration
        // of the call and put back even if Send throws. The GetVoiceDestinations postfix reads
        // that count.
        Add(RequireMethod(sender, "Send", 1), nameof(BeginSend), null, nameof(EndSend));
        Add(RequireMethod(sender, "GetVoiceDestinations", 1), null, nameof(CheckPacketBudget));
    }

    internal static void Install(Harmony harmony)
    {
        foreach (var target in Targets)
            harmony.Patch(target.Target, prefix: Method(target.Prefix), postfix: Method(target.Postfix), finalizer: Method(target.Finalizer));
        // The transpiler is patched outside the list. It rejects any body in which the constant
        // does not occur exactly once.
        harmony.Patch(occludeUpdate, transpiler: Method(nameof(ExpandNormalVoice)));
    }

    private static void Add(MethodBase target, string prefix = null, string postfix = null, string finalizer = null) =>
        Targets.Add((target, prefix, postfix, finalizer));

    private static HarmonyMethod Method(string name)
    {
        // Null names pass through as null, which Harmony treats as no patch of that kind.
        return name == null ? null : new HarmonyMethod(typeof(ClearVoicePatches).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));
    }

    /// <summary>
    /// Passing true makes a missing type throw instead of returning null.
    /// </summary>
    private static Type RequireType(Assembly assembly, string name) => assembly.GetType(name, true);

    private static FieldInfo RequireField(Type type, string name) =>
        AccessTools.Field(type, name) ?? throw new MissingFieldException(type.FullName, name);

    /// <summary>
    /// Matches by name and parameter count only and demands exactly one hit. A missing method, or a
    /// second method with the same name and count, stops Prepare instead of patching the wrong one.
    /// </summary>
    private static MethodInfo RequireMethod(Type type, string name, int parameters)
    {
        var candidates = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(method => method.Name == name && method.GetParameters().Length == parameters).ToArray();
        if (candidates.Length != 1) throw new MissingMethodException(type.FullName, name);
        return candidates[0];
    }

    /// <summary>
    /// Builds and compiles a lambda that casts the object to the field's declaring type, reads the
    /// field and converts it to T, so later reads skip reflection.
    /// </summary>
    private static Func<object, T> Getter<T>(FieldInfo field)
    {
        var instance = Expression.Parameter(typeof(object), "instance");
        return Expression.Lambda<Func<object, T>>(Expression.Convert(Expression.Field(Expression.Convert(instance, field.DeclaringType), field), typeof(T)), instance).Compile();
    }

    /// <summary>
    /// Works like Getter but assigns. The value is not converted, so T must match the field type or
    /// building the expression throws.
    /// </summary>
    private static Action<object, T> Setter<T>(FieldInfo field)
    {
        var instance = Expression.Parameter(typeof(object), "instance");
        var value = Expression.Parameter(typeof(T), "value");
        return Expression.Lambda<Action<object, T>>(Expression.Assign(Expression.Field(Expression.Convert(instance, field.DeclaringType), field), value), instance, value).Compile();
    }

    private static void Track(IRestorable state)
    {
        lock (States)
        {
            // Dead references are pruned on every add, which keeps the list bounded by the number
            // of live states.
            States.RemoveAll(reference => !reference.TryGetTarget(out _));
            States.Add(new WeakReference<IRestorable>(state));
        }
    }

    /// <summary>
    /// Attempts every live state even after one throws, then rethrows the first error so callers
    /// still learn of the failure.
    /// </summary>
    internal static void Restore()
    {
        lock (States)
        {
            Exception first = null;
            foreach (var reference in States)
                if (reference.TryGetTarget(out var state))
                {
                    try { state.Restore(); }
                    catch (Exception exception) { first ??= exception; }
                }
            if (first != null) throw first;
        }
    }

    /// <summary>
    /// The four-underscore parameter name makes Harmony inject the new encoder's private _encoder
    /// field. The table is therefore keyed by the same native object that EncodePrefix receives as
    /// __instance.
    /// </summary>
    private static void EncoderCreated(object ____encoder)
    {
        if (!ClearVoiceRuntime.Active) return;
        // GetValue creates the state once per native encoder, and its constructor records the
        // original settings before Apply changes them. Errors only mark the runtime as failed and
        // never escape into the constructor.
        try { Encoders.GetValue(____encoder, instance => new EncoderState(instance)).Apply(); }
        catch (Exception exception) { ClearVoiceRuntime.Instance?.Fail(exception); }
    }

    private static void EncodePrefix(object __instance, ref ArraySegment<byte> dstEncoded)
    {
        // Encoders created while the feature was off, or whose creation hook failed, have no state
        // and are left alone.
        if (!Encoders.TryGetValue(__instance, out var state)) return;
        try
        {
            // When inactive, the originals are pushed back before encoding, so a failure or
            // shutdown takes effect on the next frame.
            if (!ClearVoiceRuntime.Active) { state.Restore(); return; }
            state.Apply();
            // Limits the encoder's output space: a 4000-byte destination becomes a 900-byte
            // segment on the same array and offset, while a 600-byte one is left as is.
            if (dstEncoded.Count > 900) dstEncoded = new ArraySegment<byte>(dstEncoded.Array, dstEncoded.Offset, 900);
        }
        catch (Exception exception)
        {
            // Fail clears the active flag first, and then the encoder is put back. A second error
            // at that point is ignored because the first one is already recorded.
            ClearVoiceRuntime.Instance?.Fail(exception);
            try { state.Restore(); }
            catch { }
        }
    }

    private static void DecodePrefix(object __instance)
    {
        try
        {
            // A decoder state is created on the first decode while active. When inactive, only
            // decoders that were already changed are restored.
            if (ClearVoiceRuntime.Active) Decoders.GetValue(__instance, instance => new DecoderState(instance)).Apply(__instance);
            else if (Decoders.TryGetValue(__instance, out var state)) state.Restore();
        }
        catch (Exception exception) { ClearVoiceRuntime.Instance?.Fail(exception); }
    }

    /// <summary>
    /// Copies the input into a per-thread scratch buffer and points both arguments at it. The
    /// preprocessor then reads and writes only the copy, and the caller's arrays are not written by
    /// it. The buffer is reallocated only when the frame length changes.
    /// </summary>
    private static void AnalyzeCopy(ref float[] input, ref float[] output)
    {
        if (!ClearVoiceRuntime.Active) return;
        if (vadScratch == null || vadScratch.Length != input.Length) vadScratch = new float[input.Length];
        Array.Copy(input, vadScratch, input.Length);
        input = output = vadScratch;
    }

    /// <summary>
    /// A prefix returning false skips the original, so RNNoise processing and reset do nothing
    /// while active and run normally otherwise.
    /// </summary>
    private static bool SkipProcessing() => !ClearVoiceRuntime.Active;

    /// <summary>
    /// These getter postfixes override the configured values only while active. Otherwise the
    /// stored settings pass through unchanged.
    /// </summary>
    private static void NoiseSuppression(ref NoiseSuppressionLevels __result)
    {
        if (ClearVoiceRuntime.Active) __result = (NoiseSuppressionLevels)(-1);
    }

    private static void BackgroundRemoval(ref bool __result)
    {
        if (ClearVoiceRuntime.Active) __result = false;
    }

    private static void EchoSuppression(ref AecSuppressionLevels __result)
    {
        if (ClearVoiceRuntime.Active) __result = (AecSuppressionLevels)(-1);
    }

    private static void MobileEchoSuppression(ref AecmRoutingMode __result)
    {
        if (ClearVoiceRuntime.Active) __result = (AecmRoutingMode)(-1);
    }

    private static void FrameLength(ref FrameSize __result)
    {
        if (ClearVoiceRuntime.Active) __result = FrameSize.Small;
    }

    /// <summary>
    /// The previous count is saved in Harmony's per-call state, so a nested send on the same thread
    /// gets the outer count back when it finishes.
    /// </summary>
    private static void BeginSend(ArraySegment<byte> encodedAudio, out int __state)
    {
        __state = sendingBytes;
        sendingBytes = ClearVoiceRuntime.Active ? encodedAudio.Count : -1;
    }

    /// <summary>
    /// Runs as a finalizer on both normal and exceptional exit. Returning the received exception,
    /// which is null on success, leaves the outcome of Send unchanged.
    /// </summary>
    private static Exception EndSend(Exception __exception, int __state)
    {
        sendingBytes = __state;
        return __exception;
    }

    /// <summary>
    /// Empties the returned destination list when ClearVoicePolicy.FitsPacket rejects the frame's
    /// byte count for these channel and destination counts. The frame then goes nowhere and is
    /// counted as dropped. A list that is already empty is neither checked nor counted.
    /// </summary>
    private static void CheckPacketBudget(object openChannels, object __result)
    {
        if (!ClearVoiceRuntime.Active || sendingBytes < 0) return;
        var channels = (System.Collections.IList)openChannels;
        var destinations = (System.Collections.IList)__result;
        if (destinations.Count != 0 && !LethalVoiceRouter.Audio.ClearVoicePolicy.FitsPacket(sendingBytes, channels.Count, destinations.Count))
        {
            destinations.Clear();
            ClearVoiceRuntime.Instance?.PacketDropped();
        }
    }

    /// <summary>
    /// Replaces the load of the constant 10000 with a load of the OccludeAudio instance followed by
    /// a call to NormalVoiceCutoff, so the stack still ends with one float. The matched instruction
    /// object is reused, which keeps any labels or blocks attached to it.
    /// </summary>
    private static IEnumerable<CodeInstruction> ExpandNormalVoice(IEnumerable<CodeInstruction> instructions)
    {
        var output = new List<CodeInstruction>();
        var replacements = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is 10000f)
            {
                instruction.opcode = OpCodes.Ldarg_0;
                instruction.operand = null;
                output.Add(instruction);
                output.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ClearVoicePatches), nameof(NormalVoiceCutoff))));
                replacements++;
            }
            else output.Add(instruction);
        }
        // Zero matches or several matches mean the body is not the expected shape, so patching is
        // refused.
        if (replacements != 1) throw new InvalidOperationException($"Unexpected normal voice filter patch count: {replacements}");
        return output;
    }

    private static float NormalVoiceCutoff(OccludeAudio instance)
    {
        // Keeps 10000 when inactive or for objects without a VoicePlayback component, and raises
        // it to 20000 only for objects that carry one.
        return !ClearVoiceRuntime.Active || instance.GetComponent<VoicePlayback>() == null ? 10000f : 20000f;
    }

    /// <summary>
    /// Tracks one native Opus encoder: the values it had when created, plus the last bitrate and
    /// FEC pushed to it, so repeated frames skip the native calls.
    /// </summary>
    private sealed class EncoderState : IRestorable
    {
        private readonly object holder;
        private readonly object gate;
        private readonly int originalBitrate, originalComplexity, originalFec;
        /// <summary>
        /// -1 means nothing has been applied yet, which forces the next Apply to write the
        /// settings.
        /// </summary>
        private int appliedBitrate = -1, appliedFec = -1;

        internal EncoderState(object encoder)
        {
            holder = encoderHolder(encoder);
            gate = holderGate(holder);
            // The originals are read under the holder's lock, all from one handle value.
            lock (gate)
            {
                var native = holderValue(holder);
                originalBitrate = ClearVoiceOpus.Get(native, ClearVoiceOpus.GetBitrate);
                originalComplexity = ClearVoiceOpus.Get(native, ClearVoiceOpus.GetComplexity);
                originalFec = ClearVoiceOpus.Get(native, ClearVoiceOpus.GetFec);
            }
            Track(this);
        }

        internal void Apply()
        {
            lock (gate)
            {
                var native = holderValue(holder);
                // A zero handle leaves nothing to change.
                if (native == IntPtr.Zero) return;
                if (!ClearVoiceRuntime.Active) { Restore(); return; }
                var bitrate = ClearVoiceRuntime.TargetBitrate;
                var fec = ClearVoiceRuntime.UseFec ? 1 : 0;
                // With the setting at 128 kbps, TargetBitrate is 128000. If that bitrate and the
                // FEC flag match the last applied pair, no native call is made.
                if (appliedBitrate == bitrate && appliedFec == fec) return;
                ClearVoiceOpus.Set(native, ClearVoiceOpus.SetBitrate, bitrate);
                ClearVoiceOpus.Set(native, ClearVoiceOpus.SetFec, fec);
                ClearVoiceOpus.Set(native, ClearVoiceOpus.SetComplexity, 10);
                var actual = ClearVoiceOpus.Get(native, ClearVoiceOpus.GetBitrate);
                var actualFec = ClearVoiceOpus.Get(native, ClearVoiceOpus.GetFec);
                // A readback that differs from the request throws, and the calling patch reports
                // it as a runtime failure.
                if (actual != bitrate || actualFec != fec) throw new InvalidOperationException("The applied Opus bitrate or FEC setting does not match the request.");
                ClearVoiceRuntime.Instance?.ObserveEncoder(actual, actualFec != 0);
                // The values are cached only after a verified write, so after a throw the next
                // call tries again.
                appliedBitrate = bitrate;
                appliedFec = fec;
            }
        }

        public void Restore()
        {
            lock (gate)
            {
                var native = holderValue(holder);
                if (native == IntPtr.Zero) return;
                ClearVoiceOpus.Set(native, ClearVoiceOpus.SetBitrate, originalBitrate);
                ClearVoiceOpus.Set(native, ClearVoiceOpus.SetFec, originalFec);
                ClearVoiceOpus.Set(native, ClearVoiceOpus.SetComplexity, originalComplexity);
                // Clearing the cache makes a later Apply write the settings again instead of
                // assuming they are still in place.
                appliedBitrate = appliedFec = -1;
            }
        }
    }

    /// <summary>
    /// Holds the decoder only weakly, so Restore skips decoders that are gone. The original FEC
    /// flag is captured when the state is first created.
    /// </summary>
    private sealed class DecoderState : IRestorable
    {
        private readonly WeakReference<object> decoder;
        private readonly bool originalFec;
        private readonly object gate = new();

        internal DecoderState(object instance)
        {
            decoder = new WeakReference<object>(instance);
            originalFec = decoderFec(instance);
            Track(this);
        }

        internal void Apply(object instance)
        {
            // Falls back to the original flag if Active has cleared since DecodePrefix checked it.
            lock (gate) setDecoderFec(instance, ClearVoiceRuntime.Active ? ClearVoiceRuntime.UseFec : originalFec);
        }
        public void Restore() { lock (gate) if (decoder.TryGetTarget(out var instance)) setDecoderFec(instance, originalFec); }
    }

    private interface IRestorable { void Restore(); }
}
