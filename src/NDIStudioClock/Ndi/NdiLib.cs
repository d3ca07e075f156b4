using System.Runtime.InteropServices;

namespace NDIStudioClock.Ndi;

/// <summary>
/// The slimmest possible managed wrapper over the NDI SDK runtime DLL — just the calls this app needs to
/// create a source and push video frames at it.
/// </summary>
internal static class NdiLib
{
    /// <summary>
    /// Every DllImport in this class names this exact string, and Resolve only takes over loads
    /// whose name matches it case-insensitively.
    /// </summary>
    public const string Dll = "Processing.NDI.Lib.x64.dll";
    public enum FrameFormat { Interleaved = 0, Progressive = 1, Field0 = 2, Field1 = 3 }
    /// <summary>
    /// Little-endian packing of the four characters, so the lowest byte holds 'B'.
    /// </summary>
    public const int FourCcBgra = 0x41524742; // FOURCC_BGRA ('B','G','R','A')
    /// <summary>
    /// Passing long.MaxValue asks the SDK to derive the timecode from the wall clock instead of the
    /// frame carrying one.
    /// </summary>
    public const long TimecodeSynthesize = long.MaxValue; // the SDK derives a timecode from the wall clock

    [DllImport(Dll, EntryPoint = "NDIlib_initialize", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)] public static extern bool Initialize();
    [DllImport(Dll, EntryPoint = "NDIlib_destroy", CallingConvention = CallingConvention.Cdecl)] public static extern void Destroy();
    [DllImport(Dll, EntryPoint = "NDIlib_is_supported_CPU", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)] public static extern bool IsSupportedCpu();
    [DllImport(Dll, EntryPoint = "NDIlib_version", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr VersionPtr();

    [DllImport(Dll, EntryPoint = "NDIlib_send_create", CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr SendCreateInstance(ref SendCreate settings);
    [DllImport(Dll, EntryPoint = "NDIlib_send_destroy", CallingConvention = CallingConvention.Cdecl)] public static extern void SendDestroy(IntPtr instance);
    [DllImport(Dll, EntryPoint = "NDIlib_send_send_video_v2", CallingConvention = CallingConvention.Cdecl)] public static extern void SendVideoV2(IntPtr instance, ref VideoFrameV2 frame);
    [DllImport(Dll, EntryPoint = "NDIlib_send_get_no_connections", CallingConvention = CallingConvention.Cdecl)]
    public static extern int SendGetNoConnections(IntPtr instance, uint timeoutMs);

    [DllImport(Dll, EntryPoint = "NDIlib_send_get_tally", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool SendGetTally(IntPtr instance, ref Tally tally, uint timeoutMs);

    /// <summary>
    /// Field order and one-byte bools must match the native creation settings struct exactly, or
    /// the SDK reads the wrong fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SendCreate { public IntPtr p_ndi_name; public IntPtr p_groups; [MarshalAs(UnmanagedType.I1)] public bool clock_video; [MarshalAs(UnmanagedType.I1)] public bool clock_audio; }

    [StructLayout(LayoutKind.Sequential)]
    public struct Tally { [MarshalAs(UnmanagedType.I1)] public bool on_program; [MarshalAs(UnmanagedType.I1)] public bool on_preview; }

    /// <summary>
    /// Sequential layout must mirror the native frame struct field for field; reordering or
    /// resizing any member corrupts every frame sent.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VideoFrameV2
    {
        public int xres; public int yres; public int FourCC;
        public int frame_rate_N; public int frame_rate_D;
        public float picture_aspect_ratio; public FrameFormat frame_format_type;
        public long timecode;
        public IntPtr p_data;
        public int line_stride_in_bytes;
        public IntPtr p_metadata;
        public long timestamp;
    }

    /// <summary>Where the SDK was found, after <see cref="Initialize"/>.</summary>
    public static string? LoadedFrom { get; private set; }

    // Resolved explicitly rather than trusting a plain DllImport + PATH: loaded straight from the NDI 6
    // Runtime folder (and the app directory, for a build that ships a copy of the runtime DLL).
    static NdiLib() =>
        NativeLibrary.SetDllImportResolver(typeof(NdiLib).Assembly, Resolve);

    private static IntPtr Resolve(string name, System.Reflection.Assembly assembly, DllImportSearchPath? path)
    {
        // Other native libraries in the assembly are left to the default loader by returning zero.
        if (!string.Equals(name, Dll, StringComparison.OrdinalIgnoreCase)) return IntPtr.Zero;

        // The first candidate that exists and loads wins, so order sets priority.
        foreach (var candidate in CandidatePaths())
        {
            if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out var handle))
            {
                // Recorded only when this resolver loaded the DLL; stays null if the default
                // search found it.
                LoadedFrom = candidate;
                return handle;
            }
        }
        return IntPtr.Zero; // fall through to the default search
    }

    public static IEnumerable<string> CandidatePaths()
    {
        // The app directory comes first, so a copy shipped beside the executable overrides any
        // installed runtime.
        yield return Path.Combine(AppContext.BaseDirectory, Dll);
        var env = Environment.GetEnvironmentVariable("NDI_RUNTIME_DIR_V6");
        // An unset or empty variable adds no candidate.
        if (!string.IsNullOrEmpty(env)) yield return Path.Combine(env, Dll);
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        yield return Path.Combine(pf, "NDI", "NDI 6 Runtime", "v6", Dll);
        yield return Path.Combine(pf, "NDI", "NDI 6 SDK", "Bin", "x64", Dll);
    }

    /// <summary>NDILib version string.</summary>
    public static string Version()
    {
        var p = VersionPtr();
        // A null pointer from the SDK yields an empty string rather than null.
        return p == IntPtr.Zero ? "" : Marshal.PtrToStringUTF8(p) ?? "";
    }
}
