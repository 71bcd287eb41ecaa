// Stand-in for MaterialDesignThemes.Wpf's TimePicker: a text field holding a time of day. SelectedTime
// is a DateTime whose time of day is the entered value (its date part is kept from the last value set).
// Text is parsed when the field loses focus or Enter is pressed; text that is not a time restores the
// previous value.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf;

public class TimePicker : Control
{
    private readonly TextBox _textBox;
    private bool _updatingText;

    public static readonly DependencyProperty SelectedTimeProperty = DependencyProperty.Register(
        nameof(SelectedTime), typeof(DateTime?), typeof(TimePicker),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => ((TimePicker)d).UpdateText()));

    public static readonly DependencyProperty Is24HoursProperty = DependencyProperty.Register(
        nameof(Is24Hours), typeof(bool), typeof(TimePicker),
        new FrameworkPropertyMetadata(false, (d, _) => ((TimePicker)d).UpdateText()));

    public TimePicker()
    {
        _textBox = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };
        _textBox.LostKeyboardFocus += (_, _) => CommitText();
        _textBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) CommitText();
        };
        AddVisualChild(_textBox);
        AddLogicalChild(_textBox);
    }

    public DateTime? SelectedTime
    {
        get => (DateTime?)GetValue(SelectedTimeProperty);
        set => SetValue(SelectedTimeProperty, value);
    }

    /// <summary>Shows and reads the time as 24-hour "HH:mm" instead of the culture's short time.</summary>
    public bool Is24Hours
    {
        get => (bool)GetValue(Is24HoursProperty);
        set => SetValue(Is24HoursProperty, value);
    }

    protected override int VisualChildrenCount => 1;

    protected override System.Windows.Media.Visual GetVisualChild(int index) =>
        index == 0 ? _textBox : throw new ArgumentOutOfRangeException(nameof(index));

    protected override System.Collections.IEnumerator LogicalChildren => new[] { _textBox }.GetEnumerator();

    protected override Size MeasureOverride(Size constraint)
    {
        _textBox.Measure(constraint);
        return _textBox.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _textBox.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    private string Format => Is24Hours ? "HH:mm" : CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;

    private void UpdateText()
    {
        _updatingText = true;
        try
        {
            _textBox.Text = SelectedTime?.ToString(Format, CultureInfo.CurrentCulture) ?? string.Empty;
        }
        finally
        {
            _updatingText = false;
        }
    }

    private void CommitText()
    {
        if (_updatingText) return;

        var text = _textBox.Text.Trim();
        if (text.Length == 0)
        {
            SelectedTime = null;
            return;
        }

        if (DateTime.TryParseExact(text, Format, CultureInfo.CurrentCulture, DateTimeStyles.None, out var parsed)
            || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.NoCurrentDateDefault, out parsed))
        {
            var date = (SelectedTime ?? DateTime.Today).Date;
            SelectedTime = date + parsed.TimeOfDay;
        }
        else
        {
            UpdateText();
        }
    }
}
