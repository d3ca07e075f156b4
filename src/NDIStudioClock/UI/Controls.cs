namespace NDIStudioClock.UI;

/// <summary>
/// Rounded card with its title at the top; children are laid out top to bottom in the order they
/// were added, each at the full inner width and its own height, <see cref="Gap"/> apart.
/// </summary>
public sealed class Card : Panel
{
    private string _title = "";

    public Card()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
               | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Card;
        Padding = new Padding(16, 6, 16, 14);
    }

    public int Gap { get; set; } = 8;

    public string Title
    {
        get => _title;
        set { _title = value ?? ""; Invalidate(); }
    }

    /// <summary>Height of the title strip above the children.</summary>
    private int TitleHeight => (int)(32 * DeviceDpi / 96f);

    /// <summary>Sets the height so that every visible child fits.</summary>
    public void FitHeight()
    {
        int height = Padding.Vertical + TitleHeight;
        foreach (Control c in Controls)
            if (c.Visible)
                height += Gap + c.Height;
        Height = height;
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int y = Padding.Top + TitleHeight;
        int width = Math.Max(10, ClientSize.Width - Padding.Horizontal);
        foreach (Control c in Controls)
        {
            if (!c.Visible)
                continue;
            y += Gap;
            c.SetBounds(Padding.Left, y, width, c.Height);
            y += c.Height;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Window);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        float dpi = DeviceDpi / 96f;
        using (var path = Theme.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 8 * dpi))
        {
            using (var fill = new SolidBrush(Theme.Card))
                g.FillPath(fill, path);
            using (var pen = new Pen(Theme.Border, 1f))
                g.DrawPath(pen, path);
        }
        var strip = new Rectangle(Padding.Left, Padding.Top, Width - Padding.Horizontal, TitleHeight);
        TextRenderer.DrawText(g, _title, Theme.SmallBold, strip, Theme.TextMuted,
            TextFormatFlags.Left | TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
    }
}

/// <summary>One choice of a <see cref="DropDown"/>.</summary>
public sealed class EnumOption
{
    public EnumOption(int value, string text)
    {
        Value = value;
        Text = text;
    }

    public int Value { get; }
    public string Text { get; }
}

/// <summary>
/// Drop-down list in the theme's field colours. <see cref="Value"/> is the chosen option's value,
/// or null when none is chosen.
/// </summary>
public sealed class DropDown : ComboBox
{
    private EnumOption[] _options = [];

    public event EventHandler? ValueChanged;

    public DropDown()
    {
        DropDownStyle = ComboBoxStyle.DropDownList;
        DrawMode = DrawMode.OwnerDrawFixed;
        FlatStyle = FlatStyle.Flat;
        BackColor = Theme.Field;
        ForeColor = Theme.Text;
        Font = Theme.Base;
        ItemHeight = (int)(22 * DeviceDpi / 96f);
        MaxDropDownItems = 16;
    }

    public EnumOption[] Options
    {
        get => _options;
        set
        {
            _options = value ?? [];
            Items.Clear();
            foreach (var option in _options)
                Items.Add(option.Text);
        }
    }

    public int? Value
    {
        get => SelectedIndex >= 0 && SelectedIndex < _options.Length ? _options[SelectedIndex].Value : null;
        // A value that no option has leaves nothing chosen.
        set => SelectedIndex = value is int v ? Array.FindIndex(_options, o => o.Value == v) : -1;
    }

    protected override void OnSelectedIndexChanged(EventArgs e)
    {
        base.OnSelectedIndexChanged(e);
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        bool selected = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
        using (var fill = new SolidBrush(selected ? Theme.Accent : Theme.Field))
            e.Graphics.FillRectangle(fill, e.Bounds);
        if (e.Index >= 0 && e.Index < _options.Length)
            TextRenderer.DrawText(e.Graphics, _options[e.Index].Text, Font, e.Bounds, selected ? Color.White : Theme.Text,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}

/// <summary>A coloured dot with its text beside it; the width follows the text.</summary>
public sealed class StatusLight : Control
{
    private Color _lightColor = Theme.TextDim;

    public StatusLight()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
               | ControlStyles.OptimizedDoubleBuffer, true);
        ForeColor = Theme.Text;
        Font = Theme.Base;
        Height = 24;
        FitToText();
    }

    public Color LightColor
    {
        get => _lightColor;
        set { _lightColor = value; Invalidate(); }
    }

    private float Dpi => DeviceDpi / 96f;
    private int DotSize => (int)(10 * Dpi);

    private void FitToText() =>
        Width = DotSize + (int)(8 * Dpi) + TextRenderer.MeasureText(Text, Font).Width + 2;

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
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
        g.Clear(BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        int d = DotSize;
        using (var dot = new SolidBrush(_lightColor))
            g.FillEllipse(dot, 0.5f, (Height - d) / 2f, d, d);
        var textRect = new Rectangle(d + (int)(8 * Dpi), 0, Width - d - (int)(8 * Dpi), Height);
        TextRenderer.DrawText(g, Text, Font, textRect, ForeColor,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
    }
}

/// <summary>A caption with a rule after it, heading a group of rows inside a card.</summary>
public sealed class SectionHeader : Control
{
    public SectionHeader(string caption)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
               | ControlStyles.OptimizedDoubleBuffer, true);
        Text = caption;
        BackColor = Theme.Card;
        Font = Theme.SmallBold;
        Height = 22;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        var size = TextRenderer.MeasureText(Text, Font);
        TextRenderer.DrawText(g, Text, Font, new Rectangle(0, 0, size.Width, Height), Theme.TextMuted,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        int gap = (int)(8 * DeviceDpi / 96f);
        using var pen = new Pen(Theme.Border, 1f);
        g.DrawLine(pen, size.Width + gap, Height / 2, Width, Height / 2);
    }
}
