using System;
using System.Runtime.InteropServices;

namespace LethalVoiceRouter.Audio;

/// <summary>
/// Joins the calling thread to the multithreaded COM apartment for the lifetime of the object.
/// </summary>
internal sealed class ComApartment : IDisposable
{
    private const uint CoinitMultithreaded = 0;
    private const int AlreadyJoined = 1;
    /// <summary>
    /// The thread is already in a single-threaded apartment; COM is usable but this object did not
    /// join, so it must not leave.
    /// </summary>
    private const int ChangedMode = unchecked((int)0x80010106);

    private bool joined;

    public ComApartment()
    {
        int hr = CoInitializeEx(IntPtr.Zero, CoinitMultithreaded);
        if (hr == ChangedMode)
        {
            return;
        }
        CoreAudioNative.Check(hr);
        // S_OK and S_FALSE both add a reference that CoUninitialize must balance.
        joined = hr == 0 || hr == AlreadyJoined;
    }

    public void Dispose()
    {
        if (joined)
        {
            joined = false;
            CoUninitialize();
        }
    }

    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern int CoInitializeEx(IntPtr reserved, uint coInit);

    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern void CoUninitialize();
}
