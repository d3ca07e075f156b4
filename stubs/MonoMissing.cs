// Stand-ins for the .NET members that Mono's net48 assemblies lack (see shared/PLATFORM.md):
// Control.DeviceDpi, TextBox.PlaceholderText, Stream.ReadExactly(byte[]) and
// System.Runtime.InteropServices.NativeLibrary with DllImportResolver. Compiled into the app only.
global using MonoMissing;
global using static MonoMissing.ScreenDpi;

using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MonoMissing
{
    /// <summary>Stands in for Control.DeviceDpi: the screen's DPI, read once.</summary>
    public static class ScreenDpi
    {
        private static readonly Lazy<int> s_dpi = new(() =>
        {
            using var g = Graphics.FromHwnd(IntPtr.Zero);
            return (int)Math.Round(g.DpiX);
        });

        public static int DeviceDpi => s_dpi.Value;
    }

    public static class MissingMembers
    {
        private static readonly ConditionalWeakTable<TextBox, StrongBox<string>> s_placeholders = new();

        /// <summary>Stands in for TextBox.PlaceholderText: Mono's TextBox draws no cue text, so the value is only kept.</summary>
        extension(TextBox box)
        {
            public string PlaceholderText
            {
                get => s_placeholders.GetValue(box, _ => new StrongBox<string>("")).Value;
                set => s_placeholders.GetValue(box, _ => new StrongBox<string>("")).Value = value ?? "";
            }
        }

        /// <summary>Stands in for Stream.ReadExactly: reads until the buffer is full.</summary>
        public static void ReadExactly(this Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0) throw new EndOfStreamException();
                read += n;
            }
        }
    }
}

namespace System.Runtime.InteropServices
{
    public delegate IntPtr DllImportResolver(string libraryName, Assembly assembly, DllImportSearchPath? searchPath);

    /// <summary>Stands in for NativeLibrary.</summary>
    public static class NativeLibrary
    {
        /// <summary>
        /// Mono consults no DllImport resolver: it looks in the executable's own folder by itself,
        /// which is the resolver's first candidate, so nothing is registered.
        /// </summary>
        public static void SetDllImportResolver(Assembly assembly, DllImportResolver resolver)
        {
        }

        public static bool TryLoad(string libraryPath, out IntPtr handle)
        {
            handle = dlopen(libraryPath, 2 /* RTLD_NOW */);
            return handle != IntPtr.Zero;
        }

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string fileName, int flags);
    }
}
