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
    }
}
