/*
 * Renders broadcast clock frames and an FPS test pattern into GDI+ bitmaps, using fonts built once
 * in the constructor, including a seven-segment face loaded from an embedded resource into
 * unmanaged memory. Render clears the target and scales 1920-wide targets by 1.5. It then picks
 * the text colour from the on-air state and either hands the whole frame to the two-column drawer
 * or draws logo, digital face, countdown and analogue dial in that order, each gated by layout.
 * Both countdown drawers get their remaining time from SecondsLeft, which wraps across midnight.
 * Dispose releases the fonts and then the font memory they read, so no drawing may follow it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace NDIStudioClock;

// Draws clock frames and the FPS test pattern into bitmaps.
public sealed class ClockRenderer : IDisposable
{
    /// <summary>
    /// Unmanaged copy of the embedded font file; it must stay allocated while _fonts and the
    /// segment fonts exist, and Dispose frees it.
    /// </summary>
    private readonly nint _fontData;
    private readonly PrivateFontCollection _fonts = new();

    // Fonts are built once, not per frame.
    private readonly Font _arial30 = new("Arial", 30);
    private readonly Font _arial40 = new("Arial", 40);
    private readonly Font _arial50 = new("Arial", 50);
    private readonly Font _arial60 = new("Arial", 60);
    private readonly Font _arial70 = new("Arial", 70);
    private readonly Font _arial100 = new("Arial", 100);
    private readonly Font _arial180 = new("Arial", 180);
    private readonly Font _fpsFont = new("Arial Black", 16);
    /// <summary>
    /// The four segment fonts are created in the constructor from the first family of _fonts, at
    /// sizes 80, 170, 66 and 90.
    /// </summary>
    private readonly Font _segment;
    private readonly Font _segmentLarge;
    private readonly Font _infoFont = new("Arial", 34);
    private readonly Font _infoCountdown = new("Arial", 72);
    private readonly Font _columnCountdownText = new("Arial", 44);
    private readonly Font _columnCountdown = new("Arial", 96);
    private readonly Font _segmentInfo;
    private readonly Font _segmentColumn;
    /// <summary>
    /// Frame counter for the FPS pattern; it is raised once per RenderFpsTest call and also sets
    /// where the moving blocks start.
    /// </summary>
    private int _fpsCount;

    private readonly StringFormat _center = new() { Alignment = StringAlignment.Center };
    /// <summary>
    /// Word trimming keeps long banner text from being cut mid-word when it overflows its box.
    /// </summary>
    private readonly StringFormat _info = new() { Alignment = StringAlignment.Center, Trimming = StringTrimming.Word };

    public ClockRenderer()
    {
        using Stream fontStream = typeof(ClockRenderer).Assembly.GetManifestResourceStream("NDIStudioClock.Segment7Standard.otf")
           ?? throw new InvalidOperationException("Embedded font Segment7Standard.otf is missing.");
        // The resource is read whole into a managed array; ReadExactly throws if the stream ends
        // before Length bytes.
        var buffer = new byte[fontStream.Length];
        fontStream.ReadExactly(buffer);
        // AddMemoryFont takes a pointer rather than an array, so the bytes are copied to CoTaskMem
        // memory that outlives this method.
        _fontData = Marshal.AllocCoTaskMem(buffer.Length);
        Marshal.Copy(buffer, 0, _fontData, buffer.Length);
        _fonts.AddMemoryFont(_fontData, buffer.Length);
        _segment = new Font(_fonts.Families[0], 80);
        _segmentLarge = new Font(_fonts.Families[0], 170);
        _segmentInfo = new Font(_fonts.Families[0], 66);
        _segmentColumn = new Font(_fonts.Families[0], 90);
    }

    // Renders one frame into target. target's current pixel content is
    // irrelevant: Graphics.Clear fully overwrites it before drawing.
    public void Render(Bitmap target, in ClockFrame f)
    {
        using var g = Graphics.FromImage(target);
        g.SmoothingMode = SmoothingMode.HighQuality;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;

        // 1080p targets draw the 1280x720 layout scaled up by 1.5.
        if (target.Width == 1920) g.ScaleTransform(1.5f, 1.5f);

        // Clear ignores the scale transform and fills the whole bitmap.
        g.Clear(f.Transparent ? Color.Transparent : f.Background);

        Color fg = f.OnAir ? f.OnAirColor : f.OffAirColor;
        // AnalogueAndDigital draws its digital readout dimmed; other layouts use the full text colour.
        Color dim = Color.FromArgb(fg.A, (int)(fg.R * 0.54), (int)(fg.G * 0.54), (int)(fg.B * 0.54));
        using var fgBrush = new SolidBrush(fg);
        using var dimBrush = new SolidBrush(dim);
        Brush face = f.Layout == ClockLayout.AnalogueAndDigital ? dimBrush : fgBrush;

        // The two-column path draws its own logo, face and countdown, so the single-column steps
        // below are skipped.
        if (f.TwoColumns)
        {
            DrawTwoColumns(g, fgBrush, dimBrush, 1280, 720, f);
            return;
        }

        if (f.Logo != null) DrawLogo(g, f.Logo, f.Layout);

        if (f.Layout is ClockLayout.AnalogueAndDigital or ClockLayout.Digital or ClockLayout.DigitalWithFractions) DrawDigital(g, face, 1280, 720, f);
        if (f.Countdown) DrawCountdown(g, face, 1280, 720, f);
        if (f.Layout is ClockLayout.AnalogueAndDigital or ClockLayout.Analogue) DrawAnalogue(g, fgBrush, 640, 360, 0.48 * 720, 0.28 * 720, 0.375 * 720, f.Now, f.ShowHands);
    }

    private void DrawTwoColumns(Graphics g, Brush fg, Brush dim, int w, int h, in ClockFrame f)
    {
        // Left column: clock face; right column: logo, info text and countdown.

        bool countdownLayout = f.Layout == ClockLayout.Countdown;

        switch (f.Layout)
        {
            case ClockLayout.AnalogueAndDigital:
                // The readout is dimmed here just as in the single-column AnalogueAndDigital
                // layout, and sits below a dial centred at (330, 350).
                DrawDigitalAt(g, dim, _segmentInfo, Rectangle.FromLTRB(30, 390, 630, 510), f, 24);
                DrawAnalogue(g, fg, 330, 350, 0.4 * h, 0.233 * h, 0.3125 * h, f.Now, f.ShowHands);
                break;
            case ClockLayout.Analogue:
                // On a 720-high frame this gives a 316.8 ring radius, a 184.8 hour hand and a
                // 247.5 minute hand.
                DrawAnalogue(g, fg, 330, h / 2, 0.44 * h, 0.2567 * h, 0.34375 * h, f.Now, f.ShowHands);
                break;
            case ClockLayout.Digital:
            case ClockLayout.DigitalWithFractions:
                DrawDigitalAt(g, fg, _segmentColumn, Rectangle.FromLTRB(10, h / 2 - 90, 650, h / 2 + 90), f, 30);
                break;
            case ClockLayout.Countdown:
                if (f.Countdown)
                {
                    g.DrawString(f.CountdownText, _columnCountdownText, fg, Rectangle.FromLTRB(10, h / 2 - 150, 650, h / 2 - 60), _center);
                    g.DrawString(Remaining(f), _columnCountdown, fg, Rectangle.FromLTRB(10, h / 2 - 60, 650, h / 2 + 120), _center);
                }
                break;
        }

        // Right column: scaled logo, then the info text below it.
        int logoY = 40;
        if (f.Logo != null)
        {
            float boxW = 560, boxH = 170;
            int lw = f.Logo.Width, lh = f.Logo.Height;
            // The smaller ratio fits the logo inside 560x170 at its own aspect, e.g. 400x100 gives
            // s = min(1.4, 1.7) = 1.4, drawn 560x140 at x 680.
            float s = Math.Min(boxW / lw, boxH / lh);
            float dw = lw * s, dh = lh * s;
            g.DrawImage(f.Logo, 680f + (boxW - dw) / 2f, logoY, dw, dh);
            // The next item starts 30 below the logo, so the 400x100 example moves logoY from 40
            // to 210.
            logoY += (int)dh + 30;
        }

        bool countdownOnRight = f.Countdown && !countdownLayout;
        // In the Countdown layout the countdown is already in the left column, so the info text
        // may use the right column down to 40 above the bottom.
        int countdownTop = countdownOnRight ? 530 : h - 40;
        // Info text is drawn only when more than 20 units remain between the logo and the
        // countdown area.
        if (!string.IsNullOrWhiteSpace(f.InfoText) && countdownTop > logoY + 20)
        {
            g.DrawString(f.InfoText, _infoFont, fg, new RectangleF(680, logoY, 560, countdownTop - logoY), _info);
        }

        if (countdownOnRight)
        {
            g.DrawString(f.CountdownText, _infoFont, fg, Rectangle.FromLTRB(680, 545, 1240, 605), _center);
            g.DrawString(Remaining(f), _infoCountdown, fg, Rectangle.FromLTRB(680, 605, 1240, h), _center);
        }
    }

    // Whole seconds from now until the target time of day, e.g. target 14:00:00 at 13:59:30 gives
    // 30. A target more than 12 hours back is tomorrow's, so target 00:10:00 at 23:55:00 gives 900.
    public static int SecondsLeft(TimeSpan target, DateTime now)
    {
        // Both values are truncated to whole seconds, so 13:59:30.9 still gives 30 for a 14:00:00
        // target.
        int left = (int)target.TotalSeconds - (int)now.TimeOfDay.TotalSeconds;
        // After the wrap the result lies between -43200 and 86399, so it never reaches a full day.
        return left < -43200 ? left + 86400 : left;
    }

    private static string Remaining(in ClockFrame f)
    {
        // Target 14:00:00 at 13:59:30 is shown as -00:00:30.
        int left = SecondsLeft(f.CountdownTime, f.Now);
        // Time still to go shows a minus; zero and overrun show a plus, e.g. -90 becomes
        // +00:01:30.
        string sign = left > 0 ? "-" : "+";
        // A custom TimeSpan format drops the sign, so the chosen sign is added as an escaped
        // literal; the 86399 upper bound keeps the value within hh:mm:ss.
        return TimeSpan.FromSeconds(left).ToString(@"\" + sign + @"hh\:mm\:ss");
    }

    private void DrawDigitalAt(Graphics g, Brush brush, Font font, Rectangle rect, in ClockFrame f, float pmSize)
    {
        string time = f.Now.ToString(f.TwelveHour ? "hh mm ss" : "HH mm ss");
        g.DrawString(time, font, brush, rect, _center);
        if (f.TwelveHour && f.Now.Hour >= 12)
        {
            // The marker font depends on pmSize, so it is built and disposed on each call.
            using var pm = new Font("Arial", pmSize);
            // The stacked P/M marker reaches 60 units past the right edge of the time rectangle.
            g.DrawString("P\nM", pm, brush, Rectangle.FromLTRB(rect.Right - 40, rect.Top, rect.Right + 60, rect.Bottom), _center);
        }
    }

    public void RenderFpsTest(Bitmap target, Color background)
    {
        using var g = Graphics.FromImage(target);
        g.SmoothingMode = SmoothingMode.HighQuality;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        // The test pattern uses the bitmap's real size; no 1080p scaling is applied here.
        int w = target.Width, h = target.Height;
        g.Clear(background);

        g.DrawString((++_fpsCount).ToString(), _fpsFont, Brushes.Gray, 20, 20);
        int blockHeight = h / 7;
        // Blocks repeat every 200 units from count mod 200; the rows drawn at i*4 and i*2 move
        // four and two times as fast as the bottom row, and their off-image blocks are clipped.
        for (int i = _fpsCount % 200; i < w; i += 200)
        {
            // Rows sit at one, three and five sevenths of the height, each one seventh tall.
            g.FillRectangle(Brushes.White, Rectangle.FromLTRB(i * 4, blockHeight, i * 4 + 20, blockHeight + blockHeight));
            g.FillRectangle(Brushes.White, Rectangle.FromLTRB(i * 2, 3 * blockHeight, i * 2 + 20, 3 * blockHeight + blockHeight));
            g.FillRectangle(Brushes.White, Rectangle.FromLTRB(i, 5 * blockHeight, i + 20, 5 * blockHeight + blockHeight));
        }
    }

    private static void DrawLogo(Graphics g, Image logo, ClockLayout layout)
    {
        // Digital and countdown layouts put the logo in a full-width strip at the bottom; analogue
        // layouts put a smaller box above the dial.
        bool bottomStrip = layout is ClockLayout.Digital or ClockLayout.DigitalWithFractions or ClockLayout.Countdown;

        float boxW = bottomStrip ? 1280 : 300;
        float boxH = bottomStrip ? 100 : 200;
        var (lw, lh) = (logo.Width, logo.Height);
        // A logo wider than the box's aspect fits the width, otherwise the height, e.g. 600x300 in
        // 300x200 has aspect 2 > 1.5, so s = 0.5 and it is drawn 300x150.
        float s = (float)lw / lh > boxW / boxH ? boxW / lw : boxH / lh;

        float dw = lw * s;
        float dh = lh * s;
        g.DrawImage(logo, 640f - dw / 2f, bottomStrip ? 600 : 100, dw, dh);
    }

    // Analogue dial: second dots on a ring, then hour and minute hands.
    private static void DrawAnalogue(Graphics g, Brush fg, int cx, int cy, double ringR, double hourR, double minR, DateTime now, bool showHands)
    {
        int seconds = now.Second;
        for (int i = 0; i < 60; i++)
        {
            // Angles start at 90 degrees and decrease by 6 per step, so i = 0 is at the top and
            // the count runs clockwise.
            double angle = 90.0 - i * (360.0 / 60.0);
            int dx = (int)(ringR * Math.Cos(angle * Math.PI / 180.0));
            int dy = (int)(ringR * Math.Sin(angle * Math.PI / 180.0));

            int di = 2;
            if (i % 5 == 0) di = 6;
            // The quarter test comes last, so marks at 0, 15, 30 and 45 get radius 10 over the
            // five-minute radius 6.
            if (i % 15 == 0) di = 10;
            g.FillEllipse(fg, Rectangle.FromLTRB(cx + dx - di, cy + dy - di, cx + dx + di, cy + dy + di));

            // Dots up to and including the current second are filled, so second 0 already shows
            // one dot.
            if (i <= seconds)
            {
                di = 8;
                // The y offset is subtracted because screen y grows downward; the ring above is
                // symmetric top to bottom, so either sign places its dots the same.
                g.FillEllipse(fg, Rectangle.FromLTRB(cx + dx - di, cy - dy - di, cx + dx + di, cy - dy + di));
            }
        }

        if (!showHands) return;

        // center dot
        g.FillEllipse(fg, Rectangle.FromLTRB(cx - 4, cy - 4, cx + 4, cy + 4));

        // hour hand
        double hourAngle = now.TimeOfDay.TotalHours;
        if (hourAngle > 12) hourAngle -= 12;
        double angleHour = 90.0 - hourAngle * 360.0 / 12.0;
        int hDx = (int)(hourR * Math.Cos(angleHour * Math.PI / 180.0));
        int hDy = (int)(hourR * Math.Sin(angleHour * Math.PI / 180.0));
        using (var pen = new Pen(fg, 8))
        {
            g.DrawLine(pen, cx, cy, cx + hDx, cy - hDy);
        }

        // minute hand
        double minAngle = 90.0 - now.Minute * 360.0 / 60.0;
        int mDx = (int)(minR * Math.Cos(minAngle * Math.PI / 180.0));
        int mDy = (int)(minR * Math.Sin(minAngle * Math.PI / 180.0));

        using (var pen = new Pen(fg, 6))
        {
            g.DrawLine(pen, cx, cy, cx + mDx, cy - mDy);
        }
    }

    // Countdown text and remaining time, placed according to the layout.
    private void DrawCountdown(Graphics g, Brush brush, int w, int h, in ClockFrame f)
    {
        // The same remaining-time text as Remaining, built inline.
        int remainingSeconds = SecondsLeft(f.CountdownTime, f.Now);
        string sign = remainingSeconds > 0 ? "-" : "+";
        string remaining = TimeSpan.FromSeconds(remainingSeconds).ToString(@"\" + sign + @"hh\:mm\:ss");

        if (f.Layout == ClockLayout.Countdown)
        {
            g.DrawString(f.CountdownText, _arial70, brush, Rectangle.FromLTRB(50, 50, w - 50, 200), _center);
            g.DrawString(remaining, _arial180, brush, Rectangle.FromLTRB(50, 200, w - 50, h - 200), _center);
        }
        else if (f.Layout is ClockLayout.Digital or ClockLayout.DigitalWithFractions)
        {
            g.DrawString(f.CountdownText, _arial70, brush, Rectangle.FromLTRB(50, 300, w - 50, 400), _center);
            g.DrawString(remaining, _arial100, brush, Rectangle.FromLTRB(50, 420, w - 50, h), _center);
        }
        else
        {
            // Other layouts.
            g.DrawString(f.CountdownText, _arial40, brush, Rectangle.FromLTRB(w / 2 - 400, h / 2 + 150, w / 2 + 400, h / 2 + 200), _center);
            g.DrawString(remaining, _arial60, brush, Rectangle.FromLTRB(w / 2 - 400, h / 2 + 200, w / 2 + 400, h / 2 + 300), _center);
        }
    }

    // Digital face with an optional P/M marker. AnalogueAndDigital puts a smaller readout below the dial centre;
    // the digital layouts use the large face at the top.
    private void DrawDigital(Graphics g, Brush brush, int w, int h, in ClockFrame f)
    {
        string timeString = f.Now.ToString(f.TwelveHour ? "hh mm ss" : "HH mm ss");
        // The P/M marker is only shown in twelve-hour mode from noon on; morning times get no
        // marker.
        bool afternoon = f.TwelveHour && f.Now.Hour >= 12;

        if (f.Layout == ClockLayout.AnalogueAndDigital)
        {
            g.DrawString(timeString, _segment, brush, Rectangle.FromLTRB(w / 2 - 400, h / 2 + 50, w / 2 + 400, h / 2 + 200), _center);
            if (afternoon)
                g.DrawString("P\nM", _arial30, brush, Rectangle.FromLTRB(w / 2 + 100, h / 2 + 50, w / 2 + 450, h / 2 + 200), _center);
        }
        else
        {
            g.DrawString(timeString, _segmentLarge, brush, Rectangle.FromLTRB(50, 50, w - 50, 250), _center);
            if (afternoon)
                g.DrawString("P\nM", _arial50, brush, Rectangle.FromLTRB(w - 100, 50, w, h), _center);
        }
    }

    public void Dispose()
    {
        // The Arial fonts are system fonts, while the four segment fonts read the memory font and
        // must be released before _fonts.
        foreach (var font in new[] { _segment, _segmentLarge, _segmentInfo, _segmentColumn, _infoFont, _infoCountdown, _columnCountdownText, _columnCountdown, _arial30, _arial40, _arial50, _arial60, _arial70, _arial100, _arial180, _fpsFont })
           font.Dispose();
        _center.Dispose();
        _info.Dispose();
        // The collection reads from the unmanaged font buffer, so the buffer is freed after it.
        _fonts.Dispose();
        Marshal.FreeCoTaskMem(_fontData);
    }
}
