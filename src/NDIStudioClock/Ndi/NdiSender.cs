/*
 * Owns one native NDI send instance: the constructor creates it from a required name and optional
 * groups, and each other member checks the handle first. Send passes the frame's struct by
 * reference, while Connections and Tally poll the SDK. After Dispose zeroes the handle, those
 * calls do nothing or return 0 or (false, false).
 */
using System.Runtime.InteropServices;

namespace NDIStudioClock.Ndi;

/// <summary>One NDI video source.</summary>
public sealed class NdiSender : IDisposable
{
    private IntPtr _instance;
    public string Name { get; }

    public NdiSender(string name, bool clockVideo = false, string? groups = null)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A source name is required.", nameof(name));
        Name = name;

        // These UTF-8 copies are needed only during the create call, so the finally block frees
        // them whether it succeeds or throws.
        var namePtr = Marshal.StringToCoTaskMemUTF8(name);
        var groupsPtr = string.IsNullOrEmpty(groups) ? IntPtr.Zero : Marshal.StringToCoTaskMemUTF8(groups);
        try
        {
            var settings = new NdiLib.SendCreate
            {
                p_ndi_name = namePtr,
                p_groups = groupsPtr,
                clock_video = clockVideo,
                clock_audio = false,
            };
            _instance = NdiLib.SendCreateInstance(ref settings);
            if (_instance == IntPtr.Zero) throw new InvalidOperationException($"NDI could not create the source \"{name}\".");
        }
        finally
        {
            Marshal.FreeCoTaskMem(namePtr);
            if (groupsPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(groupsPtr);
        }
    }

    /// <summary>Hands a frame to the SDK.</summary>
    public void Send(NdiVideoFrame frame)
    {
        if (_instance == IntPtr.Zero) return;
        NdiLib.SendVideoV2(_instance, ref frame.Native);
    }

    /// <summary>How many receivers are currently connected to this source.</summary>
    public int Connections(uint timeoutMs = 0) => _instance == IntPtr.Zero ? 0 : NdiLib.SendGetNoConnections(_instance, timeoutMs);

    /// <summary>Program/preview tally from a switcher, if any.</summary>
    public (bool OnProgram, bool OnPreview) Tally()
    {
        if (_instance == IntPtr.Zero) return (false, false);
        var t = default(NdiLib.Tally);
        // A zero timeout returns at once, and the result is ignored, so t keeps its false defaults
        // unless the SDK filled it.
        NdiLib.SendGetTally(_instance, ref t, 0);
        return (t.on_program, t.on_preview);
    }

    public void Dispose()
    {
        if (_instance != IntPtr.Zero) { NdiLib.SendDestroy(_instance); _instance = IntPtr.Zero; }
    }
}
