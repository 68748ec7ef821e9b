using System;
using System.Runtime.InteropServices;

namespace LethalVoiceRouter.Audio;

/// <summary>
/// Raw COM plumbing for Core Audio: vtable calls, HRESULT checks and the shared structures.
/// </summary>
internal static class CoreAudioNative
{
    private const int MethodRelease = 2;

    public static readonly Guid AudioClientInterface = new("1cb9ad4c-dbfa-4c32-b178-c2f568a703b2");
    public static readonly Guid RenderClientInterface = new("f294acfc-3146-4483-a7bf-addca7c260e2");

    /// <summary>
    /// Throws for a failed HRESULT; the code stays in both the message and HResult.
    /// </summary>
    public static void Check(int hr)
    {
        if (hr < 0)
        {
            throw new COMException(AudioError.Describe(hr), hr);
        }
    }

    /// <summary>
    /// Reads the function pointer at the given vtable slot of a COM object.
    /// </summary>
    public static TDelegate Method<TDelegate>(IntPtr comObject, int slot) where TDelegate : Delegate
    {
        if (comObject == IntPtr.Zero)
        {
            throw new ArgumentNullException(nameof(comObject));
        }
        IntPtr table = Marshal.ReadIntPtr(comObject);
        return Marshal.GetDelegateForFunctionPointer<TDelegate>(Marshal.ReadIntPtr(table, slot * IntPtr.Size));
    }

    public static void Release(ref IntPtr comObject)
    {
        IntPtr instance = comObject;
        if (instance == IntPtr.Zero)
        {
            return;
        }
        // Zeroed first so a second call cannot release the same reference twice.
        comObject = IntPtr.Zero;
        Method<ReleaseDelegate>(instance, MethodRelease).Invoke(instance);
    }

    /// <summary>
    /// WAVEFORMATEX: packed to 2 bytes, 18 bytes long.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct WaveFormat
    {
        public ushort FormatTag;
        public ushort Channels;
        public uint SamplesPerSecond;
        public uint AverageBytesPerSecond;
        public ushort BlockAlign;
        public ushort BitsPerSample;
        public ushort ExtraSize;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint ReleaseDelegate(IntPtr self);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int ActivateDelegate(IntPtr self, in Guid iid, uint context, IntPtr parameters, out IntPtr instance);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int InitializeDelegate(IntPtr self, int shareMode, uint streamFlags, long bufferDuration, long periodicity, in WaveFormat format, IntPtr sessionGuid);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int CountDelegate(IntPtr self, out uint count);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int ServiceDelegate(IntPtr self, in Guid iid, out IntPtr service);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int BufferDelegate(IntPtr self, uint frames, out IntPtr data);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int ReleaseBufferDelegate(IntPtr self, uint frames, uint flags);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int CommandDelegate(IntPtr self);
}
