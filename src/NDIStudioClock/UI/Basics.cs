/*
 * Themed WinForms building blocks: text, number and time-of-day inputs, an on/off switch, a color
 * picker, row and stack containers, a 16:9 frame preview and a link. Colors and fonts come from
 * Theme, and the drawn controls scale their pixel sizes by DeviceDpi / 96, so 8 px becomes 16 px
 * at 200%. FieldBox paints a rounded frame around a borderless TextBox. ValueBox and TimeField
 * build on it: typed text is parsed on Enter, on Leave or before each step, normalized (clamped,
 * or wrapped to one day) and written back as canonical text. The containers place their children
 * in OnLayout, and the painted controls call Invalidate whenever state read by OnPaint changes.
 */
using System.Globalization;
using System.Windows.Forms;
using Drawing = System.Drawing;

namespace NDIStudioClock.UI;

/// <summary>
/// Single-line input with the theme's rounded field background. Wraps a borderless TextBox
/// you can still customize (placeholder, keys).
/// </summary>
public class FieldBox : Control
{
    /// <summary>
    /// Borderless TextBox that takes all keyboard input; FieldBox only paints the frame around it,
    /// and subclasses hook its KeyDown, Leave and MouseWheel events.
    /// </summary>
    protected readonly TextBox Box = new TextBox();
    /// <summary>
    /// Starts true; OnPaint reads it to decide the focus border, and subclasses read it through
    /// Active to ignore stepping.
    /// </summary>
    private bool _active = true;

    public FieldBox()
    {
        // UserPaint with double buffering lets OnPaint draw the rounded field without flicker;
        // ResizeRedraw is needed because the rounded path depends on Width and Height.
        SetStyle(ControlStyles.UserPaint
               | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.ResizeRedraw
               | ControlStyles.OptimizedDoubleBuffer, true);
        // Surface shows only in the corners outside the rounded path, because OnPaint clears with
        // BackColor before filling the path.
        BackColor = Theme.Surface;
        Height = 28;
        Box.BorderStyle = BorderStyle.None;
        // The TextBox background matches the painted Theme.Field fill, so the box blends into the
        // rounded shape.
        Box.BackColor = Theme.Field;
        Box.ForeColor = Theme.Text;
        Box.Font = Theme.Base;
        // Repainting on focus changes switches the frame between the Accent and Border colors.
        Box.GotFocus += (_, _) => Invalidate();
        Box.LostFocus += (_, _) => Invalidate();
        // Relays edits in the inner box as this control's TextChanged, so listeners on the
        // FieldBox see typing.
        Box.TextChanged += (_, _) => OnTextChanged(EventArgs.Empty);
        Controls.Add(Box);
    }

    public TextBox Inner => Box;

    public override string Text
    {
        get => Box.Text;
        // Assigning null stores an empty string.
        set => Box.Text = value ?? "";
    }

    public string PlaceholderText
    {
        get => Box.PlaceholderText;
        set => Box.PlaceholderText = value;
    }

    public override Drawing.Font Font
    {
        get => Box.Font;
        // Null falls back to Theme.Base; PerformLayout re-centers the box, whose height follows
        // its font.
        set { Box.Font = value ?? Theme.Base; PerformLayout(); }
    }

    /// <summary>When inactive the box reads as a label —
    /// no caret, no focus ring, muted text — but keeps its place. Unlike a disabled control, the
    /// current value stays fully readable.</summary>
    public bool Active
    {
        get => _active;
        set
        {
            // ReadOnly rather than Enabled = false keeps the text selectable and not greyed out;
            // TabStop false makes Tab skip the field.
            _active = value;
            Box.ReadOnly = !value;
            Box.TabStop = value;
            Box.BackColor = Theme.Field;
            Box.ForeColor = value ? Theme.Text : Theme.TextDim;
            Box.Cursor = value ? Cursors.IBeam : Cursors.Default;
            Invalidate();
        }
    }
    /// <summary>Dpi ratio (2.0 on a 200% display, not just "200").</summary>
    protected float Dpi => DeviceDpi / 96f;

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // The box is inset 8 px on each side (12 px at 150%) and centered vertically; the top is
        // clamped to 0 when the field is shorter than the TextBox, and the width never drops below
        // 10.
        int pad = (int)(8 * Dpi);
        Box.SetBounds(pad, Math.Max(0, (Height - Box.Height) / 2), Math.Max(10, Width - pad * 2), Box.Height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The half-pixel offset and the size minus 1 keep the antialiased 1 px outline inside the
        // client area; corner radius is 5 px scaled.
        using var path = Theme.RoundedRect(new Drawing.RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 5 * Dpi);
        using var fill = new Drawing.SolidBrush(Theme.Field);
        g.FillPath(fill, path);
        // The accent border appears only while the inner box has focus and the field is active, so
        // an inactive field never shows a focus ring.
        using var pen = new Drawing.Pen(Box.Focused && _active ? Theme.Accent : Theme.Border, 1f);
        g.DrawPath(pen, path);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Clicks on the padding around the TextBox land on the FieldBox itself, so focus is
        // forwarded to the box.
        Box.Focus();
    }
}

/// <summary>
/// Numeric input rendered as one of our rounded boxes, right-aligned and clamped to
/// <see cref="Minimum"/>..<see cref="Maximum"/>. Mouse wheel and up/down
/// keys step by <see cref="Step"/>.
/// </summary>
public sealed class ValueBox : FieldBox
{
    /// <summary>
    /// Used by the arrow keys and the wheel; the wheel takes only the sign of the delta, so each
    /// wheel event moves exactly one Step.
    /// </summary>
    public decimal Step { get; set; } = 1;
    public event EventHandler? ValueChanged;

    /// <summary>
    /// Defaults give a range of 0..100 with value 0.
    /// </summary>
    private decimal _min, _value, _max = 100;
    private int _decimals;

    public ValueBox()
    {
        Box.TextAlign = HorizontalAlignment.Right;
        Box.KeyDown += OnBoxKeyDown;
        Box.Leave += (_, _) => Commit();
        Box.MouseWheel += OnBoxWheel;
        RefreshText();
    }

    /// <summary>
    /// Reassigning Value re-clamps the current value to the new bound and raises ValueChanged if it
    /// moved. Math.Clamp throws when the minimum exceeds the maximum, so with the default maximum
    /// of 100, raise Maximum before setting a Minimum above it.
    /// </summary>
    public decimal Minimum { get => _min; set { _min = value; Value = _value; } }
    public decimal Maximum { get => _max; set { _max = value; Value = _value; } }

    public int Decimals
    {
        get => _decimals;
        // Only the display is rounded; _value keeps its precision until text is committed again.
        set { _decimals = value; RefreshText(); }
    }

    public decimal Value
    {
        get => _value;
        set
        {
            // Out-of-range input is pulled to the nearest bound: with 0..100, assigning 150 stores
            // 100.
            decimal v = Math.Clamp(value, _min, _max);
            // The text is refreshed even when nothing changed, so rejected or clamped typing
            // reverts to the canonical text, while the event fires only on a real change.
            bool changed = v != _value;
            _value = v;
            RefreshText();
            if (changed) ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void RefreshText()
    {
        // Fixed-point text in the invariant culture, always with a '.' separator: with Decimals =
        // 2, 3.5 shows as "3.50".
        string s = _value.ToString("F" + _decimals, CultureInfo.InvariantCulture);
        // Comparing first avoids setting Text needlessly, which would raise TextChanged and reset
        // the caret.
        if (Box.Text != s) Box.Text = s;
    }

    private void Commit()
    {
        // A comma is accepted as the decimal separator by mapping it to '.', so "2,5" parses as
        // 2.5.
        string raw = Box.Text.Trim().Replace(',', '.');
        // NumberStyles.Float allows a sign, a decimal point, an exponent and surrounding spaces;
        // text that fails to parse reverts to the current value.
        if (decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal v))
            Value = v;
        else
            RefreshText();
    }

    private void OnBoxKeyDown(object? sender, KeyEventArgs e)
    {
        // An inactive box is read-only, so stepping is ignored too.
        if (!Active)
            return;
        switch (e.KeyCode)
        {
            // Enter commits and selects all, so the next keystrokes replace the value;
            // SuppressKeyPress keeps the key from reaching the TextBox.
            case Keys.Enter:
                Commit();
                Box.SelectAll();
                e.Handled = e.SuppressKeyPress = true;
                break;
            // Escape throws away the typing by re-rendering the stored value.
            case Keys.Escape:
                RefreshText();
                Box.SelectAll();
                e.Handled = e.SuppressKeyPress = true;
                break;
            // Committing first makes typed but uncommitted text the base for the step: type 40,
            // press Up with Step 5, get 45, clamped to the range.
            case Keys.Up:
                Commit();
                Value += Step;
                e.Handled = true;
                break;
            case Keys.Down:
                Commit();
                Value -= Step;
                e.Handled = true;
                break;
        }
    }

    private void OnBoxWheel(object? sender, MouseEventArgs e)
    {
        if (!Active)
            return;
        Commit();
        // The step goes through the Value setter, so it is clamped and raises ValueChanged only if
        // the value moved.
        Value += Math.Sign(e.Delta) * Step;
        // Marking the wheel event handled keeps it from also scrolling the parent.
        if (e is HandledMouseEventArgs h)
            h.Handled = true;
    }
}

/// <summary>
/// Switch: a rounded on/off pill with a sliding round handle. Transparent
/// background (no rectangle behind it), keyboard focusable, label follows on the right.
/// </summary>
public sealed class ToggleSwitch : Control
{
    /// <summary>
    /// _hover affects only the off-state track color.
    /// </summary>
    private bool _checked, _hover;

    public event EventHandler? CheckedChanged;

    public ToggleSwitch()
    {
        // SupportsTransparentBackColor is required before BackColor can be set to Transparent;
        // Selectable lets the switch take focus through Tab or a click.
        SetStyle(ControlStyles.SupportsTransparentBackColor
               | ControlStyles.UserPaint
               | ControlStyles.Selectable
               | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.ResizeRedraw
               | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Drawing.Color.Transparent;
        ForeColor = Theme.Text;
        Font = Theme.Base;
        Cursor = Cursors.Hand;
        Height = 22;
        TabStop = true;
    }

    public bool Checked
    {
        get => _checked;
        set
        {
            // Assigning the current state does nothing, so CheckedChanged fires only on a real
            // flip.
            if (_checked == value)
                return;
            _checked = value;
            Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    /// <summary>Dpi ratio (2.0 on a 200% display, not just "200").</summary>
    private float Dpi => DeviceDpi / 96f;
    /// <summary>
    /// The pill is 34 x 18 at 96 DPI and 68 x 36 at 200%.
    /// </summary>
    private int PillWidth => (int)(34 * Dpi);
    private int PillHeight => (int)(18 * Dpi);

    /// <summary>Size to fit the label after PillWidth, so parents that auto-size don't crop.</summary>
    public void FitToText()
    {
        var ts = TextRenderer.MeasureText(Text, Font);
        // Width is the pill plus an 8 px gap, the text and 2 px of slack, or just the pill with no
        // text: at 100%, a 50 px label gives 34 + 8 + 50 + 2 = 94.
        Width = PillWidth + (string.IsNullOrEmpty(Text) ? 0 : (int)(8 * Dpi) + ts.Width + 2);
        // Height fits the taller of the pill and the text, plus 2 px.
        Height = Math.Max(PillHeight + 2, ts.Height + 2);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        // Any text or font change resizes the control, replacing the height set in the
        // constructor.
        FitToText();
        Invalidate();
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        FitToText();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
        int w = PillWidth, h = PillHeight;
        // The pill sits at the left edge, centered vertically.
        var rect = new Drawing.RectangleF(0.5f, (Height - h) / 2f, w, h);
        // Disabled states blend the on and off colors with Surface; hover blends the off track
        // slightly with Text.
        var on = Enabled ? Theme.Accent : Theme.Mix(Theme.Accent, Theme.Surface, 0.6f);
        var off = Enabled
            ? (_hover ? Theme.Mix(Theme.Track, Theme.Text, 0.10f) : Theme.Track)
            : Theme.Mix(Theme.Track, Theme.Surface, 0.5f);

        using (var path = Theme.RoundedRect(rect, h / 2f))
        using (var fill = new Drawing.SolidBrush(_checked ? on : off))
        {
            g.FillPath(fill, path);
        }

        // The focus ring is a translucent accent outline 2 px outside the pill, drawn only while
        // focused and enabled.
        if (Focused && Enabled)
            using (var ring = new Drawing.Pen(Theme.WithAlpha(Theme.Accent, 110), 1.5f))
            using (var path = Theme.RoundedRect(Drawing.RectangleF.Inflate(rect, 2, 2), h / 2f + 2))
                g.DrawPath(ring, path);

        // Handle.
        float d = h - 5 * Dpi;
        // The handle diameter leaves 2.5 px at each side: at 100%, d = 13, the off center is 0.5 +
        // 2.5 + 6.5 = 9.5 and the on center is 34.5 - 2.5 - 6.5 = 25.5.
        float cx = _checked ? rect.Right - 2.5f * Dpi - d / 2 : rect.Left + 2.5f * Dpi + d / 2;
        float cy = rect.Y + h / 2f;
        using (var handle = new Drawing.SolidBrush(Enabled ? Drawing.Color.White : Theme.TextMuted))
            g.FillEllipse(handle, cx - d / 2, cy - d / 2, d, d);

        if (!string.IsNullOrEmpty(Text))
        {
            // The label starts after the pill and the same 8 px gap FitToText reserves, and is
            // ellipsized when the control is narrower.
            var textRect = new Drawing.Rectangle(w + (int)(8 * Dpi), 0, Width - w - (int)(8 * Dpi), Height);
            TextRenderer.DrawText(g, Text, Font, textRect, Enabled ? ForeColor : Theme.TextDim,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }
    }

    protected override void OnClick(EventArgs e)
    {
        // Click handlers run before the toggle and see the old Checked value; CheckedChanged sees
        // the new one.
        base.OnClick(e);
        if (!Enabled)
            return;
        // Taking focus on click moves the focus ring here and lets Space toggle next.
        Focus();
        Checked = !Checked;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Each KeyDown toggles, so a held key toggles once per key repeat.
        if (Enabled && (e.KeyCode == Keys.Space || e.KeyCode == Keys.Enter))
        {
            Checked = !Checked;
            e.Handled = true;
        }
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
}

/// <summary>Vertical stack that fills its width and stretches one child to fill the height.</summary>
public sealed class VStack : Panel
{
    /// <summary>
    /// Sentinel object: setting a child's Tag to it, compared by reference, marks that child as the
    /// one stretched to fill the height.
    /// </summary>
    public static readonly object Fill = new object();

    public int Gap { get; set; } = 12;
    /// <summary>
    /// SetBounds on children can trigger this panel's layout again; the flag stops that re-entry,
    /// and finally clears it even if a child throws.
    /// </summary>
    private bool _layingOut;

    public VStack() { BackColor = Theme.Window; DoubleBuffered = true; }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        if (_layingOut)
            return;
        _layingOut = true;
        try
        {
            int inner = ClientSize.Width - Padding.Horizontal;
            int fixedTotal = 0, count = 0;
            Control? fill = null;
            // Only visible children count. If several carry the Fill tag, only the last one
            // stretches.
            foreach (Control c in Controls)
                if (c.Visible)
                {
                    count++;
                    if (ReferenceEquals(c.Tag, Fill))
                        fill = c;
                    else
                        fixedTotal += c.Height;
                }
            // Gaps fall only between visible children: three children give two gaps.
            int gaps = Math.Max(0, count - 1) * Gap;
            // The fill child gets what remains, at least 60 px: a 500 px client with 12 px padding
            // top and bottom, 200 px of fixed children and two 12 px gaps gives 500 - 24 - 200 -
            // 24 = 252.
            int fillHeight = Math.Max(60, ClientSize.Height - Padding.Vertical - fixedTotal - gaps);
            int y = Padding.Top;
            foreach (Control c in Controls)
            {
                if (!c.Visible)
                    continue;
                // Children stack in Controls collection order; fixed children keep their own
                // height.
                int h = ReferenceEquals(c, fill) ? fillHeight : c.Height;
                // Every visible child is stretched to the inner width, at least 10 px.
                c.SetBounds(Padding.Left, y, Math.Max(10, inner), h);
                y += h + Gap;
            }
        }
        finally
        {
            _layingOut = false;
        }
    }
}

/// <summary>
/// Panel-style row: caption on the left in muted type, control to the right, one per
/// settings row. An optional trailing control pins to the far edge.
/// </summary>
public sealed class LabeledRow : Control
{
    /// <summary>
    /// Given in 96-DPI units and scaled in OnLayout.
    /// </summary>
    public int CaptionWidth { get; set; } = 110;
    /// <summary>
    /// Zero lets the control take all available width; a positive value caps it, in 96-DPI units.
    /// </summary>
    public int ControlWidth { get; set; }

    private readonly Control _control;
    private readonly Control? _trailing;
    private readonly Label _label = new Label();

    public LabeledRow(string caption, Control control, Control? trailing = null, int height = 34)
    {
        _control = control;
        _trailing = trailing;
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        BackColor = Theme.Card;
        Height = height;
        Margin = Padding.Empty;
        _label.Text = caption;
        _label.Font = Theme.Base;
        _label.ForeColor = Theme.TextMuted;
        _label.BackColor = Theme.Card;
        _label.AutoSize = false;
        _label.TextAlign = Drawing.ContentAlignment.MiddleLeft;
        Controls.Add(_label);
        // The control keeps its own height; OnLayout sets only its position and width.
        Controls.Add(control);
        if (trailing != null)
            Controls.Add(trailing);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        float dpi = DeviceDpi / 96f;
        int captionWidth = (int)(CaptionWidth * dpi);
        int gap = (int)(8 * dpi);
        // The caption spans the full row height, so MiddleLeft centers it vertically.
        _label.SetBounds(0, 0, captionWidth, Height);
        int right = Width;
        if (_trailing != null)
        {
            // The trailing control keeps its size, pinned to the right edge and centered
            // vertically; the main control's area ends one gap before it.
            _trailing.Location = new Drawing.Point(Width - _trailing.Width, (Height - _trailing.Height) / 2);
            right = _trailing.Left - gap;
        }
        // At 100% with Width 400 and no trailing control, the control gets 400 - 110 - 8 = 282 px
        // (at least 40), or 120 if ControlWidth is 120.
        int controlWidth = Math.Max(40, right - captionWidth - gap);
        if (ControlWidth > 0)
            controlWidth = Math.Min(controlWidth, (int)(ControlWidth * dpi));
        _control.SetBounds(captionWidth + gap, (Height - _control.Height) / 2, controlWidth, _control.Height);
    }

    protected override void OnPaint(PaintEventArgs e) => e.Graphics.Clear(BackColor);
}

/// <summary>Horizontal row (Card colored) that lays out its children left to right, optionally
/// stretching the last one to fill.</summary>
public sealed class HRow : Control
{
    /// <summary>
    /// Given in 96-DPI units and scaled in OnLayout.
    /// </summary>
    public int Gap { get; set; } = 8;

    private readonly Control[] _items;
    private readonly bool _fillLast;

    public HRow(bool fillLast, params Control[] items)
    {
        _items = items;
        _fillLast = fillLast;
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        BackColor = Theme.Card;
        Height = 34;
        Margin = Padding.Empty;
        Controls.AddRange(items);
        // Hidden items are skipped in layout, so a visibility change re-flows the row.
        foreach (var c in items)
            c.VisibleChanged += (_, _) => PerformLayout();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int gap = (int)(Gap * DeviceDpi / 96f);
        int x = 0;
        for (int i = 0; i < _items.Length; i++)
        {
            var c = _items[i];
            if (!c.Visible)
                continue;
            // Only the last item can stretch, and only when visible: with Width 300, a visible 80
            // px first item and a gap of 8, x is 88 and the last item gets 212 px (at least 40).
            int w = _fillLast && i == _items.Length - 1 ? Math.Max(40, Width - x) : c.Width;
            // Each item keeps its height and is centered vertically.
            c.SetBounds(x, (Height - c.Height) / 2, w, c.Height);
            x += w + gap;
        }
    }

    protected override void OnPaint(PaintEventArgs e) => e.Graphics.Clear(BackColor);
}

/// <summary>
/// Color picker: a cell showing the current color as a large swatch with its caption,
/// opening the system color dialog on click or Enter/Space.
/// </summary>
public sealed class ColorSwatch : Control
{
    private Drawing.Color _color;
    private bool _hover;

    public event EventHandler? ColorChanged;

    public ColorSwatch(string caption, Drawing.Color color)
    {
        // Text is the caption drawn under the swatch.
        Text = caption;
        _color = color;
        SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.ResizeRedraw
               | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Card;
        Font = Theme.Small;
        Cursor = Cursors.Hand;
        // The default size is in raw pixels and is not scaled by DPI.
        Size = new Drawing.Size(96, 58);
        TabStop = true;
    }

    public Drawing.Color Color
    {
        get => _color;
        set
        {
            if (_color == value)
                return;
            _color = value;
            Invalidate();
            ColorChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Pick()
    {
        // The dialog opens on the current color with the custom-color section expanded; using
        // disposes it after the modal call returns.
        using var dlg = new ColorDialog { Color = _color, AnyColor = true, FullOpen = true };
        // Only OK applies the pick; Cancel leaves the color unchanged and raises no event.
        if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
            Color = dlg.Color;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
        float dpi = DeviceDpi / 96f;
        // A 16 px caption strip sits at the bottom; the swatch takes the rest, less a 4 px gap.
        int captionHeight = (int)(16 * dpi);
        var swatch = new Drawing.RectangleF(0.5f, 0.5f, Width - 1, Height - captionHeight - 4 * dpi);
        using (var path = Theme.RoundedRect(swatch, 6 * dpi))
        {
            using (var fill = new Drawing.SolidBrush(_color))
                g.FillPath(fill, path);
            using (var pen = new Drawing.Pen(Focused ? Theme.Accent : (_hover ? Theme.TextMuted : Theme.Border), 1f))
                g.DrawPath(pen, path);
        }
        // Shows RGB only, ignoring alpha: R 255, G 128, B 0 gives "#FF8000".
        string hex = $"#{_color.R:X2}{_color.G:X2}{_color.B:X2}";
        // Colors brighter than 0.55 get dark text, others light text, so the hex stays readable on
        // the swatch.
        var onColor = _color.GetBrightness() > 0.55f ? Drawing.Color.FromArgb(32, 34, 38) : Drawing.Color.FromArgb(238, 238, 238);
        TextRenderer.DrawText(g, hex, Theme.SmallBold, Drawing.Rectangle.Round(swatch),
            Theme.WithAlpha(onColor, 200), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, Text, Font,
            new Drawing.Rectangle(0, Height - captionHeight, Width, captionHeight),
            Theme.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        // Focusing before the modal dialog draws the accent outline and leaves keyboard focus here
        // afterwards.
        Focus();
        Pick();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            Pick();
            e.Handled = true;
        }
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
}

/// <summary>
/// Aspect-correct 16:9 preview of the output frame, letterboxed (checkerboard when transparent),
/// with a highlighted border when on air and a caption underneath.
/// </summary>
public sealed class PreviewPanel : Control
{
    /// <summary>
    /// The panel owns this bitmap and disposes it on replacement and on Dispose.
    /// </summary>
    private Drawing.Bitmap? _frame;
    private bool _transparent;
    private bool _onAir;
    private string _caption = "";

    public PreviewPanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Card;
        Margin = Padding.Empty;
    }

    /// <summary>
    /// Takes ownership of frame: the caller must not dispose it, and each call must pass a bitmap
    /// other than the one shown, since the previous bitmap is disposed.
    /// </summary>
    public void SetFrame(Drawing.Bitmap frame, bool transparent, string caption, bool onAir)
    {
        // Dispose the frame being replaced.
        var old = _frame;
        // The field is swapped before the old bitmap is disposed, so _frame never holds a disposed
        // image.
        _frame = frame;
        _transparent = transparent;
        _caption = caption;
        _onAir = onAir;
        old?.Dispose();
        Invalidate();
    }

    /// <summary>Where the 16:9 frame lands in the panel (above the caption strip).</summary>
    public Drawing.Rectangle ImageRect
    {
        get
        {
            float dpi = DeviceDpi / 96f;
            // A 20 px strip below the image is kept for the caption.
            int strip = (int)(20 * dpi);
            int availH = Height - strip;
            // Fit to width first, then to height if too tall. A 400 x 300 panel at 100% gives 400
            // x 225 at x 0; a 400 x 200 panel leaves 180 px, so the image becomes 320 x 180 at x
            // 40.
            int w = Width, h = (int)(Width * 9f / 16f);
            if (h > availH)
            {
                h = availH;
                w = (int)(availH * 16f / 9f);
            }
            return new Drawing.Rectangle((Width - w) / 2, 0, w, h);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
        float dpi = DeviceDpi / 96f;
        var ir = ImageRect;

        // The same rounded path clips the background and image, then draws the border.
        using var path = Theme.RoundedRect(new Drawing.RectangleF(ir.X + 0.5f, ir.Y + 0.5f, ir.Width - 1, ir.Height - 1), 6 * dpi);
        g.SetClip(path);
        if (_transparent)
        {
            using var light = new Drawing.SolidBrush(Drawing.Color.FromArgb(48, 52, 58));
            using var dark = new Drawing.SolidBrush(Drawing.Color.FromArgb(66, 71, 79));
            // 10 px cells start at the image origin; the parity of column plus row picks light or
            // dark.
            int cell = (int)(10 * dpi);
            for (int y = ir.Y; y < ir.Bottom; y += cell)
                for (int x = ir.X; x < ir.Right; x += cell)
                    g.FillRectangle(((x - ir.X) / cell + (y - ir.Y) / cell) % 2 == 0 ? light : dark, x, y, cell, cell);
        }
        else
        {
            g.FillRectangle(Drawing.Brushes.Black, ir);
        }
        if (_frame != null)
        {
            g.InterpolationMode = Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // The bitmap is stretched to the 16:9 rectangle, so only 16:9 frames appear
            // undistorted.
            g.DrawImage(_frame, ir);
        }
        // The clip is cleared first, so the border stroke is not cut off at the edge of the path.
        g.ResetClip();
        using (var pen = new Drawing.Pen(_onAir ? Theme.OnAir : Theme.Border, _onAir ? 2f : 1f))
            g.DrawPath(pen, path);

        // The caption sits 3 px below the image in a 17 px strip aligned to the image's left edge.
        var strip = new Drawing.Rectangle(ir.X, ir.Bottom + (int)(3 * dpi), ir.Width, (int)(17 * dpi));
        TextRenderer.DrawText(g, _caption, Theme.Small, strip, Theme.TextDim,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _frame?.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>Editable time of day: HH:MM:SS entry (type freely, up/down step by a minute or, with
/// Shift, an hour; mouse wheel steps by a minute).</summary>
public sealed class TimeField : FieldBox
{
    /// <summary>
    /// Kept in whole seconds within one day, from 00:00:00 to 23:59:59.
    /// </summary>
    private TimeSpan _value;
    public event EventHandler? ValueChanged;

    public TimeField()
    {
        // Goes through FieldBox.Font, which also relays out the box; the mono font keeps the
        // digits from shifting as they change.
        Font = Theme.Mono;
        Box.TextAlign = HorizontalAlignment.Center;
        Box.KeyDown += OnBoxKeyDown;
        Box.Leave += (_, _) => Commit();
        Box.MouseWheel += (_, e) =>
        {
            if (!Active) return;
            Commit();
            // One minute per wheel event; the Value setter wraps past midnight.
            Value += TimeSpan.FromMinutes(Math.Sign(e.Delta));
            if (e is HandledMouseEventArgs h)
                h.Handled = true;
        };
        RefreshText();
    }

    public TimeSpan Value
    {
        get => _value;
        set
        {
            // Truncates to whole seconds and wraps to one day; the added 86400 undoes C#'s
            // negative remainder: 00:00:30 minus one minute is -30 s, (-30 % 86400 + 86400) %
            // 86400 = 86370, i.e. 23:59:30, and 25:00 becomes 01:00.
            var v = TimeSpan.FromSeconds(((long)value.TotalSeconds % 86400 + 86400) % 86400);
            bool changed = v != _value;
            _value = v;
            RefreshText();
            if (changed) ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void RefreshText()
    {
        // Values are wrapped to under 24 hours, so the hours always fit the two-digit hh.
        string s = _value.ToString(@"hh\:mm\:ss");
        if (Box.Text != s) Box.Text = s;
    }

    private void Commit()
    {
        // Dots work as separators, so "9.30" is read as "9:30".
        string raw = Box.Text.Trim().Replace('.', ':');
        // A lone hour digit is padded, so "930" fits hhmm.
        if (raw.Length is 3 or 5 && raw.All(char.IsDigit)) raw = "0" + raw;
        // Exact formats are tried first: "0930" matches hhmm as 09:30, "093015" hhmmss. The
        // fallback takes any date-time text the invariant culture accepts and keeps only its time
        // of day, copied into ts inside the condition; anything else reverts to the current value.
        if (TimeSpan.TryParseExact(raw, [@"h\:mm\:ss", @"h\:mm", @"hh\:mm\:ss", @"hh\:mm", "hhmm", "hhmmss"], CultureInfo.InvariantCulture, out var ts)
            || DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out var dt) && (ts = dt.TimeOfDay) >= TimeSpan.Zero)
            Value = ts;
        else
            RefreshText();
    }

    private void OnBoxKeyDown(object? sender, KeyEventArgs e)
    {
        // An inactive field is read-only, so stepping is ignored too.
        if (!Active)
            return;
        switch (e.KeyCode)
        {
            case Keys.Enter:
                Commit();
                Box.SelectAll();
                e.Handled = e.SuppressKeyPress = true;
                break;
            case Keys.Escape:
                RefreshText();
                Box.SelectAll();
                e.Handled = e.SuppressKeyPress = true;
                break;
            case Keys.Up:
            case Keys.Down:
                Commit();
                // Up adds and Down subtracts: from 23:30, Up gives 23:31 and Shift+Up wraps to
                // 00:30.
                int dir = e.KeyCode == Keys.Up ? 1 : -1;
                Value += e.Shift ? TimeSpan.FromHours(dir) : TimeSpan.FromMinutes(dir);
                e.Handled = true;
                break;
        }
    }
}


/// <summary>Clickable text link opening its URL (or its text) in the system browser.</summary>
public sealed class Link : LinkLabel
{
    public Link(string text = "")
    {
        Text = text;
        Font = Theme.Base;
        AutoSize = true;
        BackColor = Theme.Card;
        LinkColor = Theme.Accent;
        ActiveLinkColor = Theme.Mix(Theme.Accent, Drawing.Color.White, 0.3f);
        // The visited color equals the link color, so a clicked link looks the same.
        VisitedLinkColor = Theme.Accent;
        LinkBehavior = LinkBehavior.HoverUnderline;
        Margin = Padding.Empty;
    }

    public string? Url { get; set; }

    protected override void OnLinkClicked(LinkLabelLinkClickedEventArgs e)
    {
        base.OnLinkClicked(e);
        // Without a Url the text itself is opened; empty targets are ignored.
        var target = Url ?? Text;
        if (string.IsNullOrEmpty(target))
            return;
        // UseShellExecute hands the target to the shell's default handler; any failure to start is
        // swallowed, so a click with no handler does nothing.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true }); } catch { /* no browser handler */ }
    }
}
