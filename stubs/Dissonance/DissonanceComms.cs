// Stand-in for Dissonance's DissonanceComms (the voice chat component) and VoicePlayerState.
// While the network is initialized it owns a microphone capture that runs each Update and sends
// through the BaseCommsNetwork on the same GameObject.
using System;
using System.Collections.Generic;
using Dissonance.Audio.Capture;
using Dissonance.Audio.Playback;
using Dissonance.Networking;
using UnityEngine;

namespace Dissonance;

public sealed class DissonanceComms : MonoBehaviour
{
    private string? microphoneName;
    private BasicMicrophoneCapture? capture;

    /// <summary>Set by the host (the network layer names the local player).</summary>
    public string? LocalPlayerName { get; set; }

    /// <summary>Null or empty means the first device; a change restarts capture.</summary>
    public string? MicrophoneName
    {
        get => microphoneName;
        set
        {
            if (microphoneName == value) return;
            microphoneName = value;
            ResetMicrophoneCapture();
        }
    }

    /// <summary>Set by the host when a session's network is up; capture exists exactly while it
    /// is.</summary>
    public bool IsNetworkInitialized
    {
        get => capture != null;
        set
        {
            if (value == (capture != null)) return;
            if (value)
            {
                capture = new BasicMicrophoneCapture(SendVoice);
                capture.Restart(microphoneName);
            }
            else StopCapture();
        }
    }

    public IMicrophoneCapture? MicrophoneCapture => capture;

    public void GetMicrophoneDevices(List<string> output) => output.AddRange(Microphone.devices);

    /// <summary>Reopens the device with a new pipeline, re-reading VoiceSettings.</summary>
    public void ResetMicrophoneCapture() => capture?.Restart(microphoneName);

    private void Update() => capture?.Update();

    private void OnDestroy() => StopCapture();

    private void StopCapture()
    {
        capture?.Dispose();
        capture = null;
    }

    private void SendVoice(ArraySegment<byte> encodedAudio)
    {
        var network = GetComponent<BaseCommsNetwork>();
        if (network != null) network.SendVoice(encodedAudio);
    }
}

public sealed class VoicePlayerState
{
    public IVoicePlayback? Playback { get; set; }
}
