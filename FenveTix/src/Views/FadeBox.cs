using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace FenveTix.Views;

/// <summary>
/// Когда содержимое не умещается по ширине, оно обрезается и плавно тает у правого
/// края — маской через OpacityMask.
/// </summary>
public sealed class FadeBox : Decorator
{
    /// <summary>Ширина затухания у правого края.</summary>
    public double Fade { get; set; } = 16;

    /// <summary>
    /// _maskedAt starts at -1 so the first arrange always sets or clears the mask.
    /// </summary>
    private double _natural, _maskedAt = -1;

    public FadeBox() => ClipToBounds = true;

    public FadeBox(Control child) : this() => Child = child;

    protected override Size MeasureOverride(Size availableSize)
    {
        if (Child is null) return default;
        // Measured with infinite width to learn the full natural width of the content.
        Child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
        _natural = Child.DesiredSize.Width;
        // по ширине — не больше, чем дали: лишнее режет ClipToBounds
        return new Size(Math.Min(_natural, availableSize.Width), Child.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The child keeps its natural width even when that exceeds the box, so it is clipped
        // instead of squeezed or wrapped.
        Child?.Arrange(new Rect(0, 0, Math.Max(_natural, finalSize.Width), finalSize.Height));

        // The half-pixel margin avoids a mask from rounding noise; a zero width has nothing to
        // fade.
        var overflow = _natural > finalSize.Width + 0.5 && finalSize.Width > 0;
        var fade = overflow ? finalSize.Width : 0;
        if (fade != _maskedAt) // маску пересобираем, только когда ширина реально сдвинулась
        {
            _maskedAt = fade;
            // The solid stop sits Fade pixels before the right edge: width 200 with Fade 16 gives
            // 1 - 16/200 = 0.92. Boxes narrower than Fade fade across their full width.
            OpacityMask = fade == 0 ? null : new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Colors.Black, Math.Max(0, 1 - Fade / fade)),
                    new GradientStop(Colors.Transparent, 1)
                }
            };
        }
        return finalSize;
    }
}
