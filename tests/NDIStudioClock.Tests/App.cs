using System.Reflection;
using NDIStudioClock;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NDIStudioClock.Tests;

/// <summary>
/// Starts MainForm as Program does, with its settings and the NDI stand-in's frames in temp
/// folders, and drives it the way a user would: keys, controls, the clock's own timer.
/// </summary>
public sealed class App : IDisposable
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "studioclock-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string ConfigDir = Temp("config");
    public static readonly string FrameDir = Temp("frames");

    public MainForm Form { get; }

    static App()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigDir);
        Environment.SetEnvironmentVariable("NDI_STANDIN_DIR", FrameDir);
    }

    public App(bool freshSettings = true)
    {
        if (freshSettings && File.Exists(ClockSettings.FilePath)) File.Delete(ClockSettings.FilePath);
        Form = new MainForm();
        Form.Show();
        Pump(300);
    }

    private static string Temp(string name)
    {
        var dir = Path.Combine(Root, name);
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static void Pump(int ms)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        do { Application.DoEvents(); System.Threading.Thread.Sleep(5); } while (DateTime.Now < end);
    }

    public T Get<T>(string field) => (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form)!;

    public void Key(Keys keys)
    {
        var method = typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Assert.True((bool)method.Invoke(Form, [new Message(), keys])!);
        Pump(50);
    }

    /// <summary>A key pressed in a control, as its KeyDown handlers see it.</summary>
    public static void Press(Control control, Keys keys)
    {
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(control, [new KeyEventArgs(keys)]);
        Pump(20);
    }

    /// <summary>The next frame the NDI stand-in receives under the given source name.</summary>
    public Frame NextFrame(string source = "Studio Clock")
    {
        var path = Path.Combine(FrameDir, source + ".pam");
        if (File.Exists(path)) File.Delete(path);
        var end = DateTime.Now.AddSeconds(5);
        while (!File.Exists(path))
        {
            Assert.True(DateTime.Now < end, "no frame was sent to " + source);
            Pump(20);
        }
        return Frame.Read(path);
    }

    public void Dispose()
    {
        Form.Close();
        Form.Dispose();
        Pump(50);
    }
}

/// <summary>A frame as the NDI stand-in wrote it: PAM, RGBA.</summary>
public sealed class Frame
{
    public int Width, Height;
    public byte[] Rgba = [];

    public static Frame Read(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var end = System.Text.Encoding.ASCII.GetBytes("ENDHDR\n");
        int start = 0;
        while (!bytes.Skip(start).Take(end.Length).SequenceEqual(end)) start++;
        var header = System.Text.Encoding.ASCII.GetString(bytes, 0, start);
        int Field(string name) => int.Parse(header.Split('\n').First(l => l.StartsWith(name + " ")).Substring(name.Length + 1));
        var frame = new Frame { Width = Field("WIDTH"), Height = Field("HEIGHT") };
        frame.Rgba = bytes.Skip(start + end.Length).ToArray();
        return frame;
    }

    public Color this[int x, int y]
    {
        get
        {
            int i = (y * Width + x) * 4;
            return Color.FromArgb(Rgba[i + 3], Rgba[i], Rgba[i + 1], Rgba[i + 2]);
        }
    }

    /// <summary>Whether any pixel in the region has exactly this colour.</summary>
    public bool Has(Rectangle region, Color color)
    {
        for (int y = region.Top; y < region.Bottom; y++)
            for (int x = region.Left; x < region.Right; x++)
                if (this[x, y].ToArgb() == color.ToArgb()) return true;
        return false;
    }
}
