/*
 * Shows one transient message at the bottom of a window, above all its content, in that window's
 * overlay layer. Show drops any card still on screen, builds the new card, and wraps it in a
 * full-size grid that ignores the mouse. It then starts Leave without awaiting it. Leave waits for
 * the hold time, sets the opacity to zero so the card's transition fades it out, and then removes
 * it. `_shown` is one static field, shared by every call, that records which host is currently up.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using FenveTix.Core;

namespace FenveTix.Views;

/// <summary>
/// Короткое сообщение внизу окна поверх всего содержимого: держится пару секунд и
/// тает. Новое сообщение сменяет прежнее.
/// </summary>
public static class Toast
{
    /// <summary>
    /// The card stays fully visible for 2.2 s, then fades over 0.4 s, so a toast lasts about 2.6 s
    /// in all.
    /// </summary>
    private static readonly TimeSpan Hold = TimeSpan.FromSeconds(2.2);
    private static readonly TimeSpan Fade = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Holds the host grid of the latest toast, so the next Show can take it down at once.
    /// </summary>
    private static Control? _shown;

    /// <summary>Показывает уже переведённый текст в слое поверх окна.</summary>
    public static void Show(TopLevel window, string text)
    {
        // Without an overlay layer nothing is shown and `_shown` keeps its old value.
        if (OverlayLayer.GetOverlayLayer(window) is not { } layer) return;
        if (_shown is not null) layer.Children.Remove(_shown);

        // The card's DoubleTransition on Opacity is what makes the later `Opacity = 0` a 400 ms
        // fade instead of a jump.
        var card = new Border
        {
            Classes = { "toast" },
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 7),
            Margin = new Thickness(0, 0, 0, 48),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Transitions = new Transitions { new DoubleTransition { Property = Visual.OpacityProperty, Duration = Fade } },
            Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 520 }.Ink(TextBlock.ForegroundProperty, "TextMain"),
        }.Ink(Border.BackgroundProperty, "PanelBg").Ink(Border.BorderBrushProperty, "BorderSoft");
        // слой - холст: рамка во весь размер окна ставит карточку вниз по центру и не ловит мышь
        var host = new Grid
        {
            Width = layer.Bounds.Width > 0 ? layer.Bounds.Width : window.ClientSize.Width,
            Height = layer.Bounds.Height > 0 ? layer.Bounds.Height : window.ClientSize.Height,
            IsHitTestVisible = false,
            Children = { card },
        };
        // The host is added only after the previous one is removed, so at most one card from these
        // calls sits in the layer.
        layer.Children.Add(host);
        _shown = host;
        // The returned task is discarded. Show returns at once, and the removal happens later on
        // its own.
        _ = Leave(layer, host, card);
    }

    /// <summary>
    /// A replaced toast's Leave still runs to the end. Its Remove then finds nothing, and the
    /// `_shown` check leaves the newer host recorded.
    /// </summary>
    private static async Task Leave(OverlayLayer layer, Control host, Control card)
    {
        await Task.Delay(Hold);
        // Setting opacity starts the transition. The second delay lets the fade finish before the
        // host is removed.
        card.Opacity = 0;
        await Task.Delay(Fade);
        layer.Children.Remove(host);
        // The comparison stops an older toast's timer from clearing the record of a newer toast.
        if (_shown == host) _shown = null;
    }
}
