/*
 * Reads and sets, per process, which render endpoint is used for each of two roles, through a
 * Windows Runtime activation factory obtained in the constructor. Endpoint ids are returned
 * without the device-path prefix and suffix and are wrapped in them again on set, so a value read
 * by GetEndpoint can be passed back to SetEndpoint. Null stands for no endpoint in both
 * directions: a not-found result reads as null, and null is sent as a zero handle.
 */
using System;
using System.Runtime.InteropServices;

namespace LethalVoiceRouter.Audio;

public sealed class WindowsProcessAudioPolicy : IProcessAudioPolicy, IDisposable
{
    private const string DevicePrefix = @"\\?\SWD#MMDEVAPI#";
    private const string RenderSuffix = @"#{e6327cad-dcec-4949-ae8a-991e976a79d2}";
    private const int NoInterface = unchecked((int)0x80004002);
    private const int NotFound = unchecked((int)0x80070490);
    private const int InvalidArgument = unchecked((int)0x80070057);
    private const int PolicySetEndpoint = 25;
    private const int PolicyGetEndpoint = 26;
    private const int RenderFlow = 0;

    private readonly ComApartment apartment;
    private readonly uint processId;
    private IntPtr factory;
    private bool disposed;

    public WindowsProcessAudioPolicy(uint processId)
    {
        this.processId = processId;
        apartment = new ComApartment();
        try
        {
            // The name string lives to the end of the try block, after both factory requests.
            using var name = new WindowsString("Windows.Media.Internal.AudioPolicyConfig");
            Guid iid = new Guid("ab3d4648-e242-459f-b02f-541c70306324");
            int hr = RoGetActivationFactory(name.Handle, in iid, out factory);
            // If the first interface id is not supported, the second one is requested instead; any
            // other result goes to Check.
            if (hr == NoInterface)
            {
                // The factory field is released before the second request writes to it.
                CoreAudioNative.Release(ref factory);
                iid = new Guid("2a59116d-6c4f-45e0-a74f-707e3fef9258");
                hr = RoGetActivationFactory(name.Handle, in iid, out factory);
            }
            CoreAudioNative.Check(hr);
        }
        catch
        {
            // Dispose releases what was obtained and leaves the apartment, since a throwing
            // constructor hands the caller nothing to dispose.
            Dispose();
            throw;
        }
    }

    public string? GetEndpoint(int role)
    {
        ValidateRole(role);
        IntPtr endpoint = IntPtr.Zero;
        try
        {
            int hr = CoreAudioNative.Method<GetEndpointDelegate>(factory, PolicyGetEndpoint)
                .Invoke(factory, processId, RenderFlow, role, out endpoint);
            // Not found means no endpoint is set for this role, and it is returned as null rather
            // than thrown.
            if (hr == NotFound)
            {
                return null;
            }
            // An invalid-argument result becomes an InvalidOperationException instead of going
            // through Check.
            if (hr == InvalidArgument)
            {
                throw new InvalidOperationException("The application audio session is not ready yet.");
            }
            CoreAudioNative.Check(hr);
            uint length;
            IntPtr raw = WindowsGetStringRawBuffer(endpoint, out length);
            // The raw buffer is copied using its explicit length; a zero length skips the copy.
            string value = length == 0 ? "" : Marshal.PtrToStringUni(raw, checked((int)length)) ?? "";
            // Matching ignores case, and each end is stripped only when present, so an id without
            // them passes through unchanged.
            if (value.StartsWith(DevicePrefix, StringComparison.OrdinalIgnoreCase))
            {
                value = value[DevicePrefix.Length..];
            }
            if (value.EndsWith(RenderSuffix, StringComparison.OrdinalIgnoreCase))
            {
                value = value[..^RenderSuffix.Length];
            }
            // A blank id is returned as null.
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        finally
        {
            // The handle from the factory is freed on every path, including the null and throwing
            // returns.
            if (endpoint != IntPtr.Zero)
            {
                WindowsDeleteString(endpoint);
            }
        }
    }

    public void SetEndpoint(int role, string? endpointId)
    {
        ValidateRole(role);
        // Rebuilds the full device path, the reverse of GetEndpoint. A blank id becomes null and
        // is passed as a zero handle.
        string? devicePath = string.IsNullOrWhiteSpace(endpointId) ? null : DevicePrefix + endpointId + RenderSuffix;
        using var device = new WindowsString(devicePath);
        CoreAudioNative.Check(CoreAudioNative.Method<SetEndpointDelegate>(factory, PolicySetEndpoint)
            .Invoke(factory, processId, RenderFlow, role, device.Handle));
    }

    private void ValidateRole(int role)
    {
        // A zero factory is treated as disposed.
        if (factory == IntPtr.Zero)
        {
            throw new ObjectDisposedException(nameof(WindowsProcessAudioPolicy));
        }
        // Only roles 0 and 1 are accepted, matching the two entries ProcessOutputRoute reads and
        // writes.
        if (role is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(role));
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        CoreAudioNative.Release(ref factory);
        apartment.Dispose();
    }

    private sealed class WindowsString : IDisposable
    {
        public IntPtr Handle { get; }

        public WindowsString(string? value)
        {
            // A null value leaves Handle at zero, which Dispose skips.
            if (value == null)
            {
                return;
            }
            CoreAudioNative.Check(WindowsCreateString(value, checked((uint)value.Length), out var handle));
            Handle = handle;
        }

        public void Dispose()
        {
            if (Handle != IntPtr.Zero)
            {
                WindowsDeleteString(Handle);
            }
        }
    }

    /// <summary>
    /// The factory methods at slots 25 and 26 take a process id, a flow (render, 0, here), a role,
    /// and an endpoint string handle.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetEndpointDelegate(IntPtr self, uint processId, int flow, int role, out IntPtr endpoint);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetEndpointDelegate(IntPtr self, uint processId, int flow, int role, IntPtr endpoint);

    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern int RoGetActivationFactory(IntPtr name, in Guid iid, out IntPtr instance);

    [DllImport("combase.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WindowsCreateString([MarshalAs(UnmanagedType.LPWStr)] string value, uint length, out IntPtr result);

    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern int WindowsDeleteString(IntPtr value);

    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern IntPtr WindowsGetStringRawBuffer(IntPtr value, out uint length);
}
