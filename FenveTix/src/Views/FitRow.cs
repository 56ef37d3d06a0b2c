/*
 * Lays children out left to right and shows only the leading children whose full width fits.
 * MeasureOverride counts them into _fits and ArrangeOverride reads that count, so arrange depends
 * on the measure pass that runs before it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace FenveTix.Views;

/// <summary>
/// Горизонтальная строка, в которой показываются только те дети, что целиком
/// умещаются по ширине; остальные не отображаются.
/// </summary>
public sealed class FitRow : Panel
{
    public static readonly StyledProperty<double> SpacingProperty
        = AvaloniaProperty.Register<FitRow, double>(nameof(Spacing), 6);

    public double Spacing { get => GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }

    private int _fits;

    /// <summary>
    /// Changing Spacing triggers a new measure, which recounts how many children fit.
    /// </summary>
    static FitRow() => AffectsMeasure<FitRow>(SpacingProperty);

    protected override Size MeasureOverride(Size availableSize)
    {
        double width = 0, height = 0;
        _fits = 0;
        foreach (var child in Children)
        {
            child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            // Example: available width 100, Spacing 6, children 40, 50 and 30 wide. 40 fits;
            // 40+6+50=96 fits; 96+6+30=132 exceeds 100.5, so the loop stops with _fits=2 and width
            // 96. Any children after the first one that misses are also dropped, even narrower
            // ones.
            var next = width + (_fits > 0 ? Spacing : 0) + child.DesiredSize.Width;
            if (next > availableSize.Width + 0.5) break;
            width = next;
            height = Math.Max(height, child.DesiredSize.Height);
            _fits++;
        }
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0;
        var i = 0;
        foreach (var child in Children)
        {
            // Children beyond the fitting count are arranged into a zero-size rectangle, so they
            // take up no space.
            if (i++ >= _fits) { child.Arrange(new Rect(0, 0, 0, 0)); continue; }
            // Fitting children keep their natural size and are centred vertically in the row.
            child.Arrange(new Rect(x, (finalSize.Height - child.DesiredSize.Height) / 2,
                child.DesiredSize.Width, child.DesiredSize.Height));
            x += child.DesiredSize.Width + Spacing;
        }
        return finalSize;
    }
}
