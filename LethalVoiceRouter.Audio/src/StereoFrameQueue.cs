/*
 * Buffers interleaved stereo frames in a fixed ring between a writing side and a reading side.
 * TryWrite downmixes, pans and scales incoming audio into the ring, and MixInto adds queued frames
 * into a destination buffer. The read and write positions are frame counts that only grow, so the
 * queued amount is their difference and a ring slot is the position modulo capacity. Frames that
 * do not fit, and frames the reader skips to cap latency, are added to DroppedFrames.
 */
namespace LethalVoiceRouter.Audio;

public sealed class StereoFrameQueue
{
    private readonly float[] samples;
    private readonly int capacity;
    private long readFrame;
    private long writeFrame;
    private long droppedFrames;

    public StereoFrameQueue(int capacityFrames)
    {
        if (capacityFrames < 1)
        {
            throw new System.ArgumentOutOfRangeException(nameof(capacityFrames));
        }

        capacity = capacityFrames;
        // Two floats per frame. Checked arithmetic makes an oversized capacity throw instead of
        // wrapping.
        samples = new float[checked(capacityFrames * 2)];
    }

    public long DroppedFrames => System.Threading.Interlocked.Read(ref droppedFrames);

    public bool TryWrite(float[] source, int channels, float gain, float pan = 0f)
    {
        if (channels < 1 || source.Length % channels != 0)
        {
            return false;
        }

        int frames = source.Length / channels;
        long write = writeFrame;
        // Free space is capacity minus queued frames. A block that does not fit is dropped whole
        // and never partly written.
        if (frames > capacity - (write - System.Threading.Volatile.Read(ref readFrame)))
        {
            System.Threading.Interlocked.Add(ref droppedFrames, frames);
            return false;
        }

        if (float.IsNaN(gain) || float.IsInfinity(gain))
        {
            gain = 0f;
        }

        if (float.IsNaN(pan) || float.IsInfinity(pan))
        {
            pan = 0f;
        }

        pan = System.Math.Clamp(pan, -1f, 1f);
        // Pan only attenuates the opposite side. Pan 0.5 gives left 0.5 and right 1; pan -0.25
        // gives left 1 and right 0.75.
        float leftPan = pan > 0f ? 1f - pan : 1f;
        float rightPan = pan < 0f ? 1f + pan : 1f;

        for (int frame = 0; frame < frames; frame++)
        {
            int input = frame * channels;
            int output = (int)((write + frame) % capacity) * 2;
            float left = source[input];
            float right = channels == 1 ? left : source[input + 1];

            // With four channels, the third and fourth are folded into left and right at
            // 0.70710677, which is 1/√2.
            if (channels == 4)
            {
                left += source[input + 2] * 0.70710677f;
                right += source[input + 3] * 0.70710677f;
            }
            else if (channels > 2)
            {
                // With three or more channels (other than four), the third is a centre channel
                // added to both sides.
                float center = source[input + 2] * 0.70710677f;
                left += center;
                right += center;
                if (channels == 5)
                {
                    left += source[input + 3] * 0.70710677f;
                    right += source[input + 4] * 0.70710677f;
                }
                else if (channels > 5)
                {
                    // With six or more channels, the fourth channel is skipped and the fifth and
                    // sixth go to left and right.
                    left += source[input + 4] * 0.70710677f;
                    right += source[input + 5] * 0.70710677f;
                }
                // A seventh channel feeds only the left side and an eighth only the right. Any
                // further channels are ignored.
                if (channels > 6) left += source[input + 6] * 0.70710677f;
                if (channels > 7) right += source[input + 7] * 0.70710677f;
            }

            // Finite keeps overflow or bad input from leaving NaN or infinity in the ring.
            samples[output] = Finite(left * gain * leftPan);
            samples[output + 1] = Finite(right * gain * rightPan);
        }

        // The write position is published only after all samples are stored, so the reader never
        // counts a frame before its data is there.
        System.Threading.Volatile.Write(ref writeFrame, write + frames);
        return true;
    }

    public int MixInto(float[] destination, int frames, int maximumQueuedFrames)
    {
        if (frames < 0 || frames > destination.Length / 2)
        {
            throw new System.ArgumentOutOfRangeException(nameof(frames));
        }
        if (maximumQueuedFrames < 1)
        {
            throw new System.ArgumentOutOfRangeException(nameof(maximumQueuedFrames));
        }

        long read = readFrame;
        long queued = System.Threading.Volatile.Read(ref writeFrame) - read;
        // Keeps only the newest maximumQueuedFrames. With 5000 queued and a limit of 4800, the
        // read position jumps 200 frames and those 200 count as dropped.
        if (queued > maximumQueuedFrames)
        {
            long skipped = queued - maximumQueuedFrames;
            read += skipped;
            queued -= skipped;
            System.Threading.Interlocked.Add(ref droppedFrames, skipped);
        }

        int available = (int)System.Math.Min(frames, queued);
        for (int frame = 0; frame < available; frame++)
        {
            int input = (int)((read + frame) % capacity) * 2;
            // Adds rather than overwrites, so several queues can be summed into one buffer. Slots
            // past available are left untouched.
            destination[frame * 2] += samples[input];
            destination[frame * 2 + 1] += samples[input + 1];
        }

        System.Threading.Volatile.Write(ref readFrame, read + available);
        return available;
    }

    /// <summary>
    /// Takes no lock of its own. In CaptureTarget it runs only under the render lock, after writers
    /// have drained.
    /// </summary>
    internal void Reset()
    {
        System.Threading.Volatile.Write(ref readFrame, 0);
        System.Threading.Volatile.Write(ref writeFrame, 0);
        System.Threading.Interlocked.Exchange(ref droppedFrames, 0);
    }

    private static float Finite(float sample)
    {
        return float.IsNaN(sample) || float.IsInfinity(sample) ? 0f : sample;
    }
}
