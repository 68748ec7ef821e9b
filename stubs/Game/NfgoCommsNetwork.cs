// Stand-in for the game's Dissonance integration over Unity Netcode for GameObjects: the peer
// connection type and the comms network component that owns the voice sender.
using System;
using Dissonance.Networking;
using Dissonance.Networking.Client;

namespace Dissonance.Integrations.Unity_NFGO;

/// <summary>A connection to one Netcode client.</summary>
public readonly struct NfgoConn(ulong clientId)
{
    public ulong ClientId { get; } = clientId;
}

/// <summary>Sends the local voice through its VoiceSender; the host adds peers and opens
/// channels on Sender.</summary>
public class NfgoCommsNetwork : BaseCommsNetwork
{
    public VoiceSender<NfgoConn> Sender { get; } = new();

    public override void SendVoice(ArraySegment<byte> encodedAudio) => Sender.Send(encodedAudio);
}
