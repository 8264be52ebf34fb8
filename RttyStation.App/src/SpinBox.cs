using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace RttyStation.App;

/// <summary>
/// Whole-number entry with up/down buttons, wheel and arrow keys. The value is an int; with
/// FractionDigits = n it is shown divided by 10^n (125 with one digit shows "12.5").
/// Typed text is taken on Enter or when the box loses focus; bad text restores the value.
/// </summary>
public sealed class SpinBox : UserControl
{
    private readonly TextBox _box = new()
    {
        BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center,
        HorizontalContentAlignment = HorizontalAlignment.Right, Padding = new Thickness(2, 0, 2, 0),
    };
    private readonly TextBlock _prefix = new()
    {
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0),
        Visibility = Visibility.Collapsed,
    };
    private int _value;
    private int _minimum = int.MinValue;
    private int _maximum = int.MaxValue;
    private int _fractionDigits;

    /// <summary>Raised with the new value when the user changes it (not by SetValueSilently).</summary>
    public event Action<int>? ValueChanged;

    public SpinBox()
    {
        _box.SetResourceReference(TextBox.BackgroundProperty, "InputBackgroundBrush");
        _box.SetResourceReference(TextBox.ForegroundProperty, "InputForegroundBrush");
        _box.SetResourceReference(TextBox.CaretBrushProperty, "InputForegroundBrush");
        _prefix.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition());
        Place(grid, _prefix, 0, 0, 2);
        Place(grid, _box, 1, 0, 2);
        Place(grid, Arrow("▲", +1), 2, 0, 1);
        Place(grid, Arrow("▼", -1), 2, 1, 1);
        var border = new Border { BorderThickness = new Thickness(1), Child = grid };
        border.SetResourceReference(Border.BorderBrushProperty, "InputBorderBrush");
        border.SetResourceReference(Border.BackgroundProperty, "InputBackgroundBrush");
        Content = border;

        _box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Up) { Step(+1); e.Handled = true; }
            else if (e.Key == Key.Down) { Step(-1); e.Handled = true; }
            else if (e.Key == Key.Enter) { Commit(); _box.SelectAll(); e.Handled = true; }
            else if (e.Key == Key.Escape) { ShowValue(); e.Handled = true; }
        };
        _box.LostKeyboardFocus += (_, _) => Commit();
        PreviewMouseWheel += (_, e) =>
        {
            Step(Math.Sign(e.Delta));
            e.Handled = true;
        };
        ShowValue();
    }

    public int Minimum { get => _minimum; set { _minimum = value; SetValueSilently(_value); } }
    public int Maximum { get => _maximum; set { _maximum = value; SetValueSilently(_value); } }

    /// <summary>Step of the buttons, the wheel and the arrow keys (default 1).</summary>
    public int Increment { get; set; } = 1;

    /// <summary>Decimal places shown: the value is displayed divided by 10^FractionDigits.</summary>
    public int FractionDigits
    {
        get => _fractionDigits;
        set { _fractionDigits = Math.Clamp(value, 0, 9); ShowValue(); }
    }

    /// <summary>Text shown before the number; empty hides it.</summary>
    public string Prefix
    {
        get => _prefix.Text;
        set
        {
            _prefix.Text = value ?? "";
            _prefix.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>Setting it clamps to [Minimum, Maximum] and raises ValueChanged when it changes.</summary>
    public int Value
    {
        get => _value;
        set
        {
            int old = _value;
            SetValueSilently(value);
            if (_value != old) ValueChanged?.Invoke(_value);
        }
    }

    /// <summary>Sets the value (clamped) without raising ValueChanged, for code that mirrors a setting.</summary>
    public void SetValueSilently(int value)
    {
        // Maximum wins if the two limits cross while they are being set one after the other.
        _value = Math.Min(Math.Max(value, _minimum), _maximum);
        ShowValue();
    }

    private void Step(int direction)
    {
        Commit();
        // Widened to long so a step past int's range clamps instead of wrapping.
        Value = (int)Math.Clamp((long)_value + (long)direction * Increment, int.MinValue, int.MaxValue);
    }

    private void Commit()
    {
        var scale = Math.Pow(10, _fractionDigits);
        if (double.TryParse(_box.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var typed)
            && Math.Abs(typed * scale) < int.MaxValue)
            Value = (int)Math.Round(typed * scale);
        ShowValue();
    }

    private void ShowValue()
    {
        string text = _fractionDigits == 0
            ? _value.ToString(CultureInfo.InvariantCulture)
            : (_value / Math.Pow(10, _fractionDigits)).ToString("F" + _fractionDigits, CultureInfo.InvariantCulture);
        if (_box.Text != text) _box.Text = text;
    }

    private RepeatButton Arrow(string glyph, int direction)
    {
        var b = new RepeatButton
        {
            Content = glyph, FontSize = 7, Padding = new Thickness(0), BorderThickness = new Thickness(1, 0, 0, 0),
            Focusable = false, Delay = 400, Interval = 80,
        };
        b.SetResourceReference(Control.BackgroundProperty, "ButtonBackgroundBrush");
        b.SetResourceReference(Control.ForegroundProperty, "ButtonForegroundBrush");
        b.SetResourceReference(Control.BorderBrushProperty, "ButtonBorderBrush");
        b.Click += (_, _) => Step(direction);
        return b;
    }

    private static void Place(Grid grid, UIElement element, int column, int row, int rowSpan)
    {
        Grid.SetColumn(element, column);
        Grid.SetRow(element, row);
        Grid.SetRowSpan(element, rowSpan);
        grid.Children.Add(element);
    }
}
