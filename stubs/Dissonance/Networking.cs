// Stand-in for Dissonance's networking layer: the comms network component a DissonanceComms
// sends through (the game's NFGO integration derives from it) and the client-side VoiceSender,
// whose Send and GetVoiceDestinations Clear Voice patches by name.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Dissonance.Networking
{
    public abstract class BaseCommsNetwork : MonoBehaviour
    {
        public abstract void SendVoice(ArraySegment<byte> encodedAudio);
    }
}

namespace Dissonance.Networking.Client
{
    /// <summary>Sends each encoded frame, with a small header, to every peer while a channel is
    /// open. The counters are the host's view of the wire.</summary>
    public sealed class VoiceSender<TPeer>
    {
        private readonly List<string> openChannels = new();
        private ushort sequence;

        /// <summary>Host side: connected peers that receive voice.</summary>
        public List<TPeer> Peers { get; } = new();
        public IList<string> OpenChannels => openChannels;
        public long PacketsSent { get; private set; }
        public long BytesSent { get; private set; }
        public int LastAudioBytes { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Send(ArraySegment<byte> encodedAudio)
        {
            var destinations = GetVoiceDestinations(openChannels);
            if (destinations.Count == 0) return;
            // Header: 16-bit sequence number and the channel count, then one index byte per channel.
            var packet = new byte[3 + openChannels.Count + encodedAudio.Count];
            packet[0] = (byte)(sequence >> 8);
            packet[1] = (byte)sequence;
            packet[2] = (byte)openChannels.Count;
            for (int channel = 0; channel < openChannels.Count; channel++) packet[3 + channel] = (byte)channel;
            encodedAudio.AsSpan().CopyTo(packet.AsSpan(3 + openChannels.Count));
            sequence++;
            LastAudioBytes = encodedAudio.Count;
            // The transport is not modelled: each destination counts as one packet sent.
            PacketsSent += destinations.Count;
            BytesSent += (long)packet.Length * destinations.Count;
        }

        /// <summary>Every peer hears the open channels; none while no channel is open. A new list,
        /// which the caller may change.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IList<TPeer> GetVoiceDestinations(IList<string> openChannels) =>
            openChannels.Count == 0 ? new List<TPeer>() : new List<TPeer>(Peers);
    }
}
