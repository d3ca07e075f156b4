using System.Reflection;
using NDIStudioClock.UI;

namespace NDIStudioClock.Tests;

public class ClockTests
{
    private static readonly Color OffAir = Color.Green, OnAir = Color.Red;
    private static readonly Color Dim = Color.FromArgb(0, (int)(128 * 0.54), 0);
    // The dial's twelve o'clock ring dot drawn at the bottom, single column and two columns.
    private static readonly Rectangle Ring = new(636, 701, 8, 8), ColumnRing = new(326, 634, 8, 8);
    // Countdown time below the dial, in the Digital layout, and in the Countdown layout; clear of the ring.
    private static readonly Rectangle BelowDial = new(540, 580, 200, 75), DigitalCountdown = new(540, 440, 200, 100),
        BigCountdown = new(540, 250, 200, 150);

    private static Frame Choose(App app, Keys keys)
    {
        app.Key(keys);
        return app.NextFrame();
    }

    [Fact]
    public void EachFaceAndTheTwoColumnsChangeTheFrame()
    {
        using var app = new App();
        app.Key(Keys.Control | Keys.H);
        app.Key(Keys.F2);

        var frame = Choose(app, Keys.Control | Keys.D1);
        Assert.True(frame.Has(Ring, OffAir));
        Assert.True(frame.Has(BelowDial, Dim));
        Assert.False(frame.Has(BelowDial, OffAir));

        frame = Choose(app, Keys.Control | Keys.D2);
        Assert.True(frame.Has(Ring, OffAir));
        Assert.True(frame.Has(BelowDial, OffAir));

        frame = Choose(app, Keys.Control | Keys.D3);
        Assert.False(frame.Has(Ring, OffAir));
        Assert.True(frame.Has(DigitalCountdown, OffAir));

        frame = Choose(app, Keys.Control | Keys.D4);
        Assert.False(frame.Has(Ring, OffAir));
        Assert.True(frame.Has(BigCountdown, OffAir));

        app.Key(Keys.Control | Keys.D1);
        frame = Choose(app, Keys.F3);
        Assert.False(frame.Has(Ring, OffAir));
        Assert.True(frame.Has(ColumnRing, OffAir));

        Assert.Equal(255, frame[5, 5].A);
        frame = Choose(app, Keys.Control | Keys.T);
        Assert.Equal(0, frame[5, 5].A);
    }

    [Fact]
    public void OnAirSwitchesTheTextColour()
    {
        using var app = new App();
        Assert.True(app.NextFrame().Has(Ring, OffAir));
        var frame = Choose(app, Keys.F1);
        Assert.True(app.Get<bool>("_onAirState"));
        Assert.True(frame.Has(Ring, OnAir));
        Assert.False(frame.Has(Ring, OffAir));
        frame = Choose(app, Keys.F1);
        Assert.False(app.Get<bool>("_onAirState"));
        Assert.True(frame.Has(Ring, OffAir));
    }

    [Fact]
    public void TestPatternMovesAtTheTimersPace()
    {
        using var app = new App();
        app.Get<ToggleSwitch>("_fpsTest").Checked = true;
        Assert.Equal(10, app.Get<System.Windows.Forms.Timer>("_timer").Interval);
        Assert.NotEqual(app.NextFrame().Rgba, app.NextFrame().Rgba);
    }

    [Fact]
    public void CountdownButtonsAndGoingOnAirAtZero()
    {
        using var app = new App();
        var time = app.Get<TimeField>("_countdownTime");
        var before = DateTime.Now.AddMinutes(5);
        Descendants(app.Form).OfType<Button>().Single(b => b.Text == "+5 min").PerformClick();
        var after = DateTime.Now.AddMinutes(5);
        Assert.True(new[] { before, after }.Any(t => time.Value == new TimeSpan(t.Hour, t.Minute, t.Second)), time.Value.ToString());
        Assert.True(app.Get<ToggleSwitch>("_countdownEnable").Checked);

        app.Get<ToggleSwitch>("_autoOnAir").Checked = true;
        // More than 12 hours back is tomorrow's time (reached only when this runs after 13:00)
        time.Value = DateTime.Now.TimeOfDay - TimeSpan.FromHours(13);
        app.NextFrame();
        Assert.False(app.Get<bool>("_onAirState"));
        time.Value = DateTime.Now.TimeOfDay - TimeSpan.FromMinutes(1);
        app.NextFrame();
        Assert.True(app.Get<bool>("_onAirState"));
        Assert.False(app.Get<ToggleSwitch>("_countdownEnable").Checked);
    }

    [Fact]
    public void RemainingTimeCountsDownThenUp()
    {
        var remaining = typeof(ClockRenderer).GetMethod("Remaining", BindingFlags.NonPublic | BindingFlags.Static)!;
        string At(int h, int m, int s, int target = 14) => (string)remaining.Invoke(null, [new ClockFrame(DateTime.Today.Add(new TimeSpan(h, m, s)),
            ClockLayout.Countdown, false, false, Color.Black, OnAir, OffAir, false, true, true, "", new TimeSpan(target, 0, 0), null!)])!;
        Assert.Equal("-00:00:30", At(13, 59, 30));
        Assert.Equal("+00:00:00", At(14, 0, 0));
        Assert.Equal("+00:00:05", At(14, 0, 5));
        Assert.Equal("-00:15:00", At(23, 45, 0, target: 0));
    }

    [Fact]
    public void FullScreenOpensWithTheFrameAndCloses()
    {
        using var app = new App();
        FullscreenForm Open()
        {
            app.Key(Keys.F11);
            app.NextFrame();
            var form = Application.OpenForms.OfType<FullscreenForm>().Single();
            Assert.NotNull(typeof(FullscreenForm).GetField("_frame", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form));
            return form;
        }

        App.Press(Open(), Keys.Escape);
        Assert.False(Application.OpenForms.OfType<FullscreenForm>().Any());
        App.Press(Open(), Keys.F11);
        Assert.False(Application.OpenForms.OfType<FullscreenForm>().Any());
        Open();
        app.Key(Keys.F11);
        Assert.False(Application.OpenForms.OfType<FullscreenForm>().Any());
    }

    [Fact]
    public void ShortcutsChooseClockColumnsTransparentAndHands()
    {
        using var app = new App();
        for (int i = 0; i < 4; i++)
        {
            app.Key(Keys.Control | (Keys.D1 + i));
            Assert.Equal(i, app.Get<DropDown>("_layout").Value);
        }
        app.Key(Keys.F3);
        Assert.Equal(1, app.Get<DropDown>("_columns").Value);
        app.Key(Keys.F3);
        Assert.Equal(0, app.Get<DropDown>("_columns").Value);
        app.Key(Keys.Control | Keys.T);
        Assert.True(app.Get<ToggleSwitch>("_transparent").Checked);
        app.Key(Keys.Control | Keys.H);
        Assert.False(app.Get<ToggleSwitch>("_showHands").Checked);
    }

    private static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
}
