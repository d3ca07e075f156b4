/*
 * Starts the app and checks that frames are sent at 1280x720, that the status names the default
 * source with no receivers, and that the preview holds a frame. Renaming the source or changing
 * the format must produce frames of the matching size.
 */
using System.Reflection;
using NDIStudioClock.UI;

namespace NDIStudioClock.Tests;

public class StartTests
{
    [Fact]
    public void StartSendsFramesAndNamesTheStandIn()
    {
        using var app = new App();
        var frame = app.NextFrame();
        Assert.Equal((1280, 720), (frame.Width, frame.Height));
        Assert.Equal("NDI \"Studio Clock\"  ·  no receivers", app.Get<Control>("_ndiStatus").Text);
        Assert.StartsWith("NDI 6.0.0   ·   Settings: ", app.Get<Label>("_footer").Text);
        var preview = app.Get<PreviewPanel>("_preview");
        Assert.True(preview.ImageRect.Width > 300);
        // The preview's frame field is private, so reflection reads it to show that a frame
        // reached the panel.
        Assert.NotNull(typeof(PreviewPanel).GetField("_frame", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(preview));
    }

    [Fact]
    public void NewSourceNameAndFormatRecreateSourceAndFrame()
    {
        using var app = new App();
        var name = app.Get<FieldBox>("_sourceName");
        // The spaces around the name are trimmed before it is used for the source and the status.
        name.Text = "  Studio B ";
        App.Press(name.Inner, Keys.Enter);
        Assert.Equal("Studio B", name.Text);
        Assert.Equal("NDI \"Studio B\"  ·  no receivers", app.Get<Control>("_ndiStatus").Text);

        app.Get<DropDown>("_format").Value = Array.IndexOf(ClockSettings.Formats, "1080p50");
        var frame = app.NextFrame("Studio B");
        Assert.Equal((1920, 1080), (frame.Width, frame.Height));
    }
}
