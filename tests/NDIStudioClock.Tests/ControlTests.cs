/*
 * Drives the clock's input controls the way a user would, by writing into the inner text box and
 * pressing keys, then checks the parsed value and the reformatted text. It covers the accepted
 * time formats, stepping past midnight, an inactive field, and clamping of numbers.
 */
using NDIStudioClock.UI;

namespace NDIStudioClock.Tests;

public class ControlTests
{
    /// <summary>
    /// Writes the text into the inner box, then presses Enter, which is the key these tests use to
    /// commit an entry.
    /// </summary>
    private static void Type(FieldBox box, string text)
    {
        box.Inner.Text = text;
        App.Press(box.Inner, Keys.Enter);
    }

    [Fact]
    public void TimeFieldReadsTypedTimesAndWrapsPastMidnight()
    {
        using var field = new TimeField();
        foreach (var text in new[] { "930", "9:30", "9.30" })
        {
            field.Value = TimeSpan.Zero;
            Type(field, text);
            Assert.Equal(new TimeSpan(9, 30, 0), field.Value);
        }
        // Text that cannot be read leaves the previous 9:30 in place and redisplays it as
        // 09:30:00.
        Type(field, "half past");
        Assert.Equal(new TimeSpan(9, 30, 0), field.Value);
        Assert.Equal("09:30:00", field.Text);

        // Up steps one minute, so 23:59:30 wraps past midnight to 00:00:30, and Down wraps back
        // again.
        field.Value = new TimeSpan(23, 59, 30);
        App.Press(field.Inner, Keys.Up);
        Assert.Equal(new TimeSpan(0, 0, 30), field.Value);
        App.Press(field.Inner, Keys.Down);
        Assert.Equal(new TimeSpan(23, 59, 30), field.Value);

        field.Active = false;
        App.Press(field.Inner, Keys.Up);
        // OnMouseWheel is protected, so reflection calls it; a delta of 120 is one wheel notch.
        // Neither the wheel nor Up may change an inactive field.
        typeof(Control).GetMethod("OnMouseWheel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(field.Inner, [new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120)]);
        Assert.Equal(new TimeSpan(23, 59, 30), field.Value);
    }

    [Fact]
    public void ValueBoxClampsAndReadsCommaDecimals()
    {
        using var box = new ValueBox { Minimum = 1, Maximum = 100, Decimals = 1 };
        // 250 is clamped to the Maximum of 100. A comma is read as the decimal point, and the text
        // is shown with a point at one decimal.
        Type(box, "250");
        Assert.Equal(100m, box.Value);
        Type(box, "1,5");
        Assert.Equal(1.5m, box.Value);
        Assert.Equal("1.5", box.Text);
    }
}
