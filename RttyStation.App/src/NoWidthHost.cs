using System.Windows;
using System.Windows.Controls;

namespace RttyStation.App;

/// <summary>Keeps its content out of the width pass: measures the child with unlimited
/// width and the height it was given, reports zero width and the child's desired height,
/// and arranges the child at whatever size the host itself was arranged with, so the
/// content's own width never feeds back into the surrounding layout.</summary>
public sealed class NoWidthHost : Decorator
{
    protected override Size MeasureOverride(Size constraint)
    {
        if (Child == null) return default;
        // Zero reported width keeps the child's width out of the parent's sizing. The child still
        // receives the full arranged width in ArrangeOverride.
        Child.Measure(new Size(double.PositiveInfinity, constraint.Height));
        return new Size(0, Child.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        Child?.Arrange(new Rect(arrangeSize));
        return arrangeSize;
    }
}
