using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace NDIStudioClock.Ndi;

/// <summary>
/// One frame of video buffer, native-allocated once at the size and rate it will always be; a
/// <c>System.Drawing.Bitmap</c> opened over the buffer lets graphics be drawn straight into it.
/// </summary>
public sealed class NdiVideoFrame : IDisposable
{
    internal NdiLib.VideoFrameV2 Native;

    public NdiVideoFrame(int width, int height, int frameRateN, int frameRateD, float aspect = 16f / 9f)
    {
        // Four bytes per BGRA pixel with no row padding, so a 1920x1080 frame needs 7680-byte rows
        // and 8,294,400 bytes.
        var stride = width * 4;
        Native = new NdiLib.VideoFrameV2
        {
            xres = width,
            yres = height,
            FourCC = NdiLib.FourCcBgra,
            frame_rate_N = frameRateN,
            frame_rate_D = frameRateD,
            picture_aspect_ratio = aspect,
            frame_format_type = NdiLib.FrameFormat.Progressive,
            timecode = NdiLib.TimecodeSynthesize,
            p_data = Marshal.AllocHGlobal(stride * height),
            line_stride_in_bytes = stride,
            p_metadata = IntPtr.Zero,
            timestamp = 0,
        };
        // The same byte count must be removed on Dispose to keep GC accounting balanced.
        GC.AddMemoryPressure(stride * height); // native bytes don't show up in GC accounting on their own
    }

    public int Width => Native.xres;
    public int Height => Native.yres;
    public int Stride => Native.line_stride_in_bytes;
    public IntPtr Buffer => Native.p_data;
    public int FrameRateN => Native.frame_rate_N;
    public int FrameRateD => Native.frame_rate_D;

    /// <summary>A 32bpp premultiplied ARGB bitmap over the frame's buffer — graphics drawn into it land in the frame.</summary>
    public Bitmap WrapBitmap() => new(Width, Height, Stride, PixelFormat.Format32bppPArgb, Buffer);

    public void Dispose()
    {
        if (Native.p_data != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(Native.p_data);
            GC.RemoveMemoryPressure(Stride * Height);
            // Zeroing the pointer makes a second Dispose, including from the finalizer, do
            // nothing.
            Native.p_data = IntPtr.Zero;
        }
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The finalizer frees the native buffer if Dispose was never called.
    /// </summary>
    ~NdiVideoFrame() => Dispose();
}
