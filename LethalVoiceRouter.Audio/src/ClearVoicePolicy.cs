namespace LethalVoiceRouter.Audio;

/// <summary>
/// The voice packet budget Clear Voice keeps to: a frame that would not fit one packet is dropped
/// rather than sent, because at high bitrates an oversized packet would be fragmented or refused
/// by the transport.
/// </summary>
public static class ClearVoicePolicy
{
    /// <summary>
    /// 1200 bytes keeps a packet inside the 1280-byte IPv6 minimum MTU after IP and UDP headers,
    /// so no network on the path has to fragment it.
    /// </summary>
    public const int PacketLimitBytes = 1200;
    /// <summary>Message type, sender id, sequence number and channel count.</summary>
    public const int HeaderBytes = 16;
    /// <summary>A channel id and its flags for each open channel the frame is sent on.</summary>
    public const int ChannelBytes = 4;
    /// <summary>A 64-bit client id for each peer the relay forwards the frame to.</summary>
    public const int DestinationBytes = 8;

    /// <summary>
    /// For example 900 encoded bytes (the encode cap) on one channel fit up to 35 destinations:
    /// 900 + 16 + 4 + 35 * 8 = 1200. Negative counts are invalid and never fit.
    /// </summary>
    public static bool FitsPacket(int encodedBytes, int openChannels, int destinations)
    {
        if (encodedBytes < 0 || openChannels < 0 || destinations < 0) return false;
        // Computed in long so large counts cannot overflow into a small total.
        long total = HeaderBytes + (long)encodedBytes + (long)openChannels * ChannelBytes + (long)destinations * DestinationBytes;
        return total <= PacketLimitBytes;
    }
}
