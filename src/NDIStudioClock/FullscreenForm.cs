/*
 * Shows the latest rendered frame in a borderless, topmost window covering one screen, scaled to
 * keep its aspect ratio with black bars around it. SetFrame hands over each bitmap; the form
 * disposes the previous frame on replacement and the last one on close. A one-shot timer hides the
 * cursor after 2.5 seconds without mouse movement, movement shows it again and restarts the timer,
 * and closing restores it so calls to Cursor.Hide and Cursor.Show stay balanced.
 */
using System.Drawing.Drawing2D;

namespace NDIStudioClock;

/// <summary>
/// Borderless window showing the clock frame, scaled to fill the screen. Press
/// Escape or F11, or double-click to close; the cursor hides after a few seconds of
/// inactivity.
/// </summary>
public sealed class FullscreenForm : Form
{
    /// <summary>
    /// Acts as a one-shot timer because its Tick handler stops it; OnMouseMove restarts it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _cursorTimer = new() { Interval = 2500 };
    private Bitmap? _frame;
    /// <summary>
    /// Tracks whether this form hid the cursor, because Cursor.Hide and Cursor.Show calls must be
    /// balanced.
    /// </summary>
    private bool _cursorHidden;

    public FullscreenForm(Screen screen)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = screen.Bounds;
        TopMost = true;
        ShowInTaskbar = false;
        BackColor = Color.Black;
        Text = "Studio Clock – full screen";
        KeyPreview = true;
        // Double buffering prevents flicker, and ResizeRedraw repaints the whole client area when
        // the size changes.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);

        _cursorTimer.Tick += (_, _) =>
        {
            _cursorTimer.Stop();
            if (!_cursorHidden)
            {
                Cursor.Hide();
                _cursorHidden = true;
            }
        };
        _cursorTimer.Start();
    }

    /// <summary>
    /// Shows a newly rendered frame, taking ownership of it.
    /// </summary>
    public void SetFrame(Bitmap frame)
    {
        // The caller must not use or dispose a bitmap after passing it here.
        _frame?.Dispose();
        _frame = frame;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.Clear(Color.Black);
        if (_frame == null)
        {
            return;
        }

        var clientWidth = ClientSize.Width;
        var clientHeight = ClientSize.Height;
        // Fits to the width first, then to the height if the frame is too tall. For example, a
        // 1280x720 frame on a 2560x1080 screen gives height 1440, which is too tall, so it becomes
        // 1920x1080 drawn at x = 320.
        var width = clientWidth;
        var height = (int)(clientWidth * (float)_frame.Height / _frame.Width);
        if (height > clientHeight)
        {
            height = clientHeight;
            width = (int)(clientHeight * (float)_frame.Width / _frame.Height);
        }

        var destination = new Rectangle((clientWidth - width) / 2, (clientHeight - height) / 2,
            width, height);
        // At native size pixels are copied exactly; any scaling uses bicubic filtering. The Half
        // offset stops a half-pixel shift.
        graphics.InterpolationMode = width == _frame.Width
            ? InterpolationMode.NearestNeighbor
            : InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = PixelOffsetMode.Half;
        graphics.DrawImage(_frame, destination);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode is Keys.Escape or Keys.F11)
        {
            Close();
            e.Handled = true;
        }
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        Close();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_cursorHidden)
        {
            Cursor.Show();
            _cursorHidden = false;
        }

        // Stopping and starting restarts the full 2.5-second countdown.
        _cursorTimer.Stop();
        _cursorTimer.Start();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Restores the cursor and releases the frame so neither outlives the window.
        _cursorTimer.Stop();
        if (_cursorHidden)
        {
            Cursor.Show();
            _cursorHidden = false;
        }

        _frame?.Dispose();
        _frame = null;
        base.OnFormClosed(e);
    }
}
