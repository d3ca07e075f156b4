/*
 * Checks how ClockSettings reads format strings and ports, repairs a stored settings file, and
 * keeps changes made in the window across a restart. The tests write to the real
 * ClockSettings.FilePath. The load test deletes that file when done, and the restart test relies
 * on its saved file being read by the second App.
 */
using Newtonsoft.Json.Linq;
using NDIStudioClock.UI;

namespace NDIStudioClock.Tests;

public class SettingsTests
{
    [Fact]
    public void ParseFormatReadsSizeAndRate()
    {
        // The tuple holds width, height, then the frame rate as numerator and denominator. 59.94
        // becomes 60000/1001, and an unreadable rate such as fast falls back to 60/1.
        Assert.Equal((1280, 720, 25, 1), ClockSettings.ParseFormat("720p25"));
        Assert.Equal((1920, 1080, 60000, 1001), ClockSettings.ParseFormat("1080p59.94"));
        Assert.Equal((1280, 720, 60, 1), ClockSettings.ParseFormat("720pfast"));
    }

    [Fact]
    public void LoadRepairsStoredValues()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ClockSettings.FilePath)!);
        // Every value here is invalid or missing: a format that is not listed, a blank name,
        // nulls, and the ClockFormat text for the analogue and digital layout.
        File.WriteAllText(ClockSettings.FilePath, """
            { "Format": "576i50", "SourceName": "  ", "ShowClockHands": null, "CountdownText": null,
              "Logo": null, "InfoText": null, "FullscreenScreen": null, "ClockFormat": "Clock and info" }
            """);
        // Load replaces the bad format with 720p60, the blank name with Studio Clock, the null
        // flag with true and the null strings with empty ones. Clock and info also turns on two
        // columns.
        var s = ClockSettings.Load();
        Assert.Equal("720p60", s.Format);
        Assert.Equal("Studio Clock", s.SourceName);
        Assert.True(s.ShowClockHands);
        Assert.Equal(("", "", "", ""), (s.CountdownText, s.Logo, s.InfoText, s.FullscreenScreen));
        Assert.Equal(ClockLayout.AnalogueAndDigital, s.Layout);
        Assert.True(s.TwoColumns);

        // The JSON is cut off and cannot be parsed, so Load falls back to defaults, where
        // TwoColumns is false.
        File.WriteAllText(ClockSettings.FilePath, "{ \"SourceName\": \"Broken");
        s = ClockSettings.Load();
        Assert.Equal("Studio Clock", s.SourceName);
        Assert.False(s.TwoColumns);
        File.Delete(ClockSettings.FilePath);
    }

    [Fact]
    public void PortFallsBackOutsideOneTo65535()
    {
        var s = new ClockSettings();
        // Zero, 65536 and text that is not a number all fall back to 13344.
        foreach (var text in new[] { "0", "65536", "port" })
        {
            s.HttpPort = text;
            Assert.Equal(13344, s.Port);
        }
        // 65535, the top of the valid range, is kept as it is.
        s.HttpPort = "65535";
        Assert.Equal(65535, s.Port);
    }

    [Fact]
    public void ChangesAreSavedAndLoadedAtTheNextStart()
    {
        var countdown = new TimeSpan(18, 45, 0);
        Size size;
        using (var app = new App())
        {
            var name = app.Get<FieldBox>("_sourceName");
            name.Text = "Studio C";
            App.Press(name.Inner, Keys.Enter);
            // Pressing Enter on its own saves the name after a delay. Pumping messages for 900 ms
            // lets that save run before the file is read.
            App.Pump(900);
            Assert.Equal("Studio C", (string)JObject.Parse(File.ReadAllText(ClockSettings.FilePath))["SourceName"]!);

            // Layout index 2 is stored as the text Digital only. Ctrl+S then writes every value at
            // once, including the window size.
            app.Get<DropDown>("_format").Value = Array.IndexOf(ClockSettings.Formats, "720p50");
            app.Get<DropDown>("_layout").Value = 2;
            app.Get<DropDown>("_columns").Value = 1;
            app.Get<ColorSwatch>("_bgColor").Color = Color.FromArgb(255, 0, 0, 80);
            app.Get<ColorSwatch>("_offColor").Color = Color.FromArgb(255, 200, 200, 0);
            app.Get<FieldBox>("_countdownText").Text = "ON AIR IN";
            app.Get<TimeField>("_countdownTime").Value = countdown;
            app.Key(Keys.Control | Keys.S);
            var saved = JObject.Parse(File.ReadAllText(ClockSettings.FilePath));
            Assert.Equal("720p50", (string)saved["Format"]!);
            Assert.Equal("Digital only", (string)saved["ClockFormat"]!);
            size = app.Form.Size;
            Assert.Equal(size.Width, (int)saved["WindowWidth"]!);
        }

        // A second App created with freshSettings false must show each saved value. Its frames for
        // the renamed source use the saved 720p50 width of 1280.
        using var next = new App(freshSettings: false);
        Assert.Equal("Studio C", next.Get<FieldBox>("_sourceName").Text);
        Assert.Equal(Array.IndexOf(ClockSettings.Formats, "720p50"), next.Get<DropDown>("_format").Value);
        Assert.Equal((2, 1), (next.Get<DropDown>("_layout").Value, next.Get<DropDown>("_columns").Value));
        Assert.Equal(Color.FromArgb(255, 0, 0, 80).ToArgb(), next.Get<ColorSwatch>("_bgColor").Color.ToArgb());
        Assert.Equal(Color.FromArgb(255, 200, 200, 0).ToArgb(), next.Get<ColorSwatch>("_offColor").Color.ToArgb());
        Assert.Equal("ON AIR IN", next.Get<FieldBox>("_countdownText").Text);
        Assert.Equal(countdown, next.Get<TimeField>("_countdownTime").Value);
        Assert.Equal(size, next.Form.Size);
        Assert.Equal(1280, next.NextFrame("Studio C").Width);
    }
}
