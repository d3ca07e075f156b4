/*
 * Holds the clock's persisted options and stores them as indented JSON through Newtonsoft.Json in
 * a file under the user's application data folder. Load reads that file and repairs bad or null
 * values before returning it, and falls back to defaults on any failure; Save writes the object
 * back. The JsonIgnore properties are typed views over stored strings and nullable ints: Layout
 * maps ClockFormat through the Layouts table, the colours fall back to fixed defaults, and Port
 * validates HttpPort. ParseFormat turns a format name into frame size and frame-rate fraction.
 */
using Newtonsoft.Json;

namespace NDIStudioClock;

public sealed class ClockSettings
{
    /// <summary>
    /// Accepted video format names; Load resets any stored Format not in this list to "720p60".
    /// </summary>
    public static readonly string[] Formats =
    {
        "720p60", "720p59.94", "720p50", "720p30", "720p29.97", "720p25", "720p24",
        "720p23.98", "1080p60", "1080p59.94", "1080p50", "1080p30", "1080p29.97",
        "1080p25", "1080p24", "1080p23.98"
    };

    /// <summary>
    /// Pairs each layout with the text kept in ClockFormat, so the text is what gets persisted and
    /// the Layout property searches this table in both directions.
    /// </summary>
    public static readonly (ClockLayout layout, string name)[] Layouts =
    {
        (ClockLayout.AnalogueAndDigital, "Analogue and Digital"),
        (ClockLayout.Analogue, "Analogue only"),
        (ClockLayout.Digital, "Digital only"),
        (ClockLayout.Countdown, "Countdown only")
    };

    public static readonly string[] ColumnLabels =
    {
        "One column – clock fills the frame",
        "Two columns – clock left, logo and info right"
    };

    public string Format { get; set; } = "720p60";
    public bool OnAir { get; set; }
    public bool AutoOnAir { get; set; }
    public string CountdownText { get; set; } = "";
    public DateTime CountDownTime { get; set; } = DateTime.Today;
    public bool CountdownEnable { get; set; }
    public string ClockFormat { get; set; } = "Analogue and Digital";
    public bool Clock12HourFormat { get; set; }
    /// <summary>
    /// Nullable so an explicit null in the file can be seen; Load turns it back into true.
    /// </summary>
    public bool? ShowClockHands { get; set; } = true;
    public bool Transparent { get; set; }
    public string Logo { get; set; } = "";
    public string HttpPort { get; set; } = "13344";
    public bool? EnableHttp { get; set; }
    /// <summary>
    /// Colours are stored as ARGB ints; null means none has been chosen, and the matching Color
    /// property then returns its default.
    /// </summary>
    public int? BackColor { get; set; }
    public int? ForeColorOnAir { get; set; }
    public int? ForeColorOffAir { get; set; }
    public string SourceName { get; set; } = "Studio Clock";
    public string InfoText { get; set; } = "";
    public bool TwoColumns { get; set; }
    public bool Fullscreen { get; set; }
    public string FullscreenScreen { get; set; } = "";
    public int WindowX { get; set; }
    public int WindowY { get; set; }
    public int WindowWidth { get; set; }
    public int WindowHeight { get; set; }
    public bool Maximized { get; set; }

    // Convenience views of the stored values.
    [JsonIgnore]
    public ClockLayout Layout
    {
        get
        {
            // Returns the first entry whose text matches; an unknown ClockFormat reads as
            // AnalogueAndDigital without being changed.
            foreach (var (layout, format) in Layouts)
            {
                if (format == ClockFormat)
                {
                    return layout;
                }
            }

            return ClockLayout.AnalogueAndDigital;
        }
        set
        {
            // A value missing from Layouts leaves ClockFormat untouched.
            foreach (var (layout, format) in Layouts)
            {
                if (layout == value)
                {
                    ClockFormat = format;
                    return;
                }
            }
        }
    }

    [JsonIgnore]
    public Color Background
    {
        get => BackColor is int argb ? Color.FromArgb(argb) : Color.Black;
        set => BackColor = value.ToArgb();
    }

    [JsonIgnore]
    public Color OnAirColor
    {
        get => ForeColorOnAir is int argb ? Color.FromArgb(argb) : Color.Red;
        set => ForeColorOnAir = value.ToArgb();
    }

    [JsonIgnore]
    public Color OffAirColor
    {
        get => ForeColorOffAir is int argb ? Color.FromArgb(argb) : Color.Green;
        set => ForeColorOffAir = value.ToArgb();
    }

    [JsonIgnore]
    public int Port
    {
        // Accepts only 1 to 65535: "8080" gives 8080, while "abc", "0" or "70000" give 13344.
        get => int.TryParse(HttpPort, out var port) && port is > 0 and < 65536 ? port : 13344;
        set => HttpPort = value.ToString();
    }

    /// <summary>
    /// Width, height, frame-rate numerator and denominator for a video format.
    /// </summary>
    public static (int Width, int Height, int Fps, int Denom) ParseFormat(string format)
    {
        // Any name not starting with "1080" is treated as 1280x720.
        var width = 1280;
        var height = 720;
        if (format.StartsWith("1080"))
        {
            width = 1920;
            height = 1080;
        }

        // Takes the text after the first 'p': "1080p59.94" gives "59.94", which maps to
        // 60000/1001. "720p25" gives 25/1, and an unparsable rate gives 60/1.
        var rate = format[(format.IndexOf('p') + 1)..];
        switch (rate)
        {
            case "59.94": return (width, height, 60000, 1001);
            case "29.97": return (width, height, 30000, 1001);
            case "23.98": return (width, height, 24000, 1001);
            default:
                return (width, height, int.TryParse(rate, out var fps) ? fps : 60, 1);
        }
    }

    /// <summary>
    /// Loads the stored settings, or returns the defaults when none can be read.
    /// </summary>
    public static ClockSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // Properties missing from the file keep their initializer values, but explicit
                // nulls overwrite them, which is why the checks below are needed.
                var loaded = JsonConvert.DeserializeObject<ClockSettings>(File.ReadAllText(FilePath));
                if (loaded != null)
                {
                    if (!Formats.Contains(loaded.Format))
                    {
                        loaded.Format = "720p60";
                    }

                    if (string.IsNullOrWhiteSpace(loaded.SourceName))
                    {
                        loaded.SourceName = "Studio Clock";
                    }

                    // Replaces JSON nulls so callers can rely on non-null strings and a set
                    // ShowClockHands.
                    loaded.ShowClockHands ??= true;
                    loaded.CountdownText ??= "";
                    loaded.Logo ??= "";
                    loaded.InfoText ??= "";
                    loaded.FullscreenScreen ??= "";

                    if (loaded.ClockFormat == "Clock and info")
                    {
                        // The former "Clock and info" layout becomes two columns.
                        loaded.ClockFormat = "Analogue and Digital";
                        loaded.TwoColumns = true;
                    }

                    return loaded;
                }
            }
        }
        catch
        {
        }

        // Reached when the file is absent, deserializes to null, or throws while being read or
        // parsed.
        return new ClockSettings();
    }

    /// <summary>
    /// Writes only the stored properties, because the JsonIgnore views are skipped. Any failure is
    /// swallowed, so the caller gets no sign that saving failed.
    /// </summary>
    public void Save()
    {
        try
        {
            // WriteAllText does not create missing folders, so the folder is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
        catch
        {
        }
    }

    public static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Elvovan", "studioclock.xml");
}
