/*
 * Builds a fixed-width modal dialog from a title and a multi-line message, passing the title and
 * each message line through Lang.T and showing "key: value" lines with the key in a muted colour.
 * The private constructor does all of the layout and wiring. The static entry points construct the
 * dialog and await ShowDialog<bool> on the owner, so the result is the flag that the clicked
 * button passes to Close. Yes/no mode creates a cancel button and a yes button; when a
 * confirmation word is given, yes stays disabled until that word is typed. Ok mode shows a single
 * button.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using FenveTix.Core;

namespace FenveTix.Views;

/// <summary>
/// Модальный диалог да/нет (или «понятно») с заголовком, тоном и поддержкой языков.
/// </summary>
public sealed class AskDialog : Window
{
    /// <summary>Строка «Ключ: значение».</summary>
    private static readonly Regex Pair = new(@"^(?<key>[^:]{1,48}): (?<value>.+)$", RegexOptions.CultureInvariant);

    private AskDialog(Window owner, string title, string message, bool yesNo, string tone, string typed = "")
    {
        // The title is translated once and used both as the window title and as the in-window
        // heading built further down.
        title = Lang.T(title);
        Title = title;
        Width = 580;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        CanMinimize = false;
        CanMaximize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        if (Program.Walk)
        {
            // окно не забирает фокус и встаёт чуть правее и ниже владельца
            ShowActivated = false;
            Opened += (_, _) => Position = new PixelPoint(owner.Position.X + 40, owner.Position.Y + 40);
        }
        Icon = owner.Icon;

        Ui.Ink(this, BackgroundProperty, "AppBg");
        Ui.Ink(this, ForegroundProperty, "TextMain");
        Ui.Ink(this, FontFamilyProperty, "FontUi");
        FontSize = 13;
        // Copies the owner's "vault" class so that styles keyed on it also apply inside the
        // dialog.
        Classes.Set("vault", owner.Classes.Contains("vault"));

        var lines = new StackPanel();
        // CRLF is normalised before splitting so no stray "\r" is left at the end of a line; each
        // line becomes its own TextBlock.
        foreach (var line in message.Replace("\r\n", "\n").Split('\n'))
        {
            var label = Lang.T(line);
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
            text.Classes.Add("plain");
            // «Ключ: значение» — ключ сереньким, значение обычным цветом
            var pair = Pair.Match(label);
            // For example, "Size: 12 MB" splits into the key "Size" and the value "12 MB". "Done.
            // Next: x" is left plain, because its key part contains ". " and so reads as a
            // sentence. The key must be 1 to 48 characters with no colon, followed by a colon and
            // a space.
            if (pair.Success && !pair.Groups["key"].Value.Contains(". ", StringComparison.Ordinal))
            {
                text.Inlines = new InlineCollection
                {
                    new Run($"{pair.Groups["key"].Value}: ") { Foreground = App.Ink("TextMuted") },
                    new Run(pair.Groups["value"].Value)
                };
            }
            else
            {
                // An empty line is shown as a single space rather than as empty text.
                text.Text = label.Length == 0 ? " " : label;
            }
            lines.Children.Add(text);
        }

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };
        // Buttons are added to the row in call order, so cancel sits to the left of yes; right is
        // the gap after each button, and each button closes the dialog with its own flag.
        Button answer(string name, string caption, bool yes, double right)
        {
            var b = new Button
            {
                Name = name, Content = Lang.T(caption), MinWidth = 118, MinHeight = 30,
                Margin = new Thickness(0, 0, right, 0)
            };
            b.Click += (_, _) => Close(yes);
            row.Children.Add(b);
            return b;
        }

        Button? first;
        if (yesNo)
        {
            var cancel = answer("AskCancel", "ОТМЕНА", false, 9);
            cancel.IsCancel = true;
            var yes = answer("AskYes", "ДА", true, 0);
            // The tone, such as the "burn" default used by Typed, is added as a style class to the
            // yes button only.
            if (tone.Length > 0) yes.Classes.Add(tone);
            first = cancel;

            // ДА оживает, только когда набрано нужное слово
            if (typed.Length > 0)
            {
                yes.IsEnabled = false;
                var box = new TextBox
                {
                    Name = "AskTyped", Classes = { "masks" }, Height = 28, MinHeight = 28,
                    Padding = new Thickness(8, 0), VerticalContentAlignment = VerticalAlignment.Center,
                    PlaceholderText = typed, Margin = new Thickness(0, 12, 0, 0)
                };
                // The comparison is ordinal after trimming: with the word "drop", " drop " enables
                // yes, but "Drop" does not.
                box.TextChanged += (_, _) => yes.IsEnabled =
                    string.Equals((box.Text ?? "").Trim(), typed, StringComparison.Ordinal);
                lines.Children.Add(new TextBlock
                {
                    Classes = { "plain" }, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 10, 0, 0),
                    Text = Lang.F("Чтобы подтвердить, введите {0}:", typed)
                });
                lines.Children.Add(box);
                // The word is typed first, so focus starts in the box and not on cancel.
                first = null;
                Opened += (_, _) => box.Focus();
            }
        }
        else
        {
            // The single button is both default and cancel, so Enter and Escape each close the
            // dialog with true.
            first = answer("AskOk", "ПОНЯТНО", true, 0);
            first.IsDefault = true;
            first.IsCancel = true;
        }
        // first is null only when the typed box takes the focus.
        Opened += (_, _) => first?.Focus();

        var heading = new TextBlock
        {
            Text = title, FontSize = 15, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };
        var sheet = new Border
        {
            Margin = new Thickness(10), Padding = new Thickness(18, 15), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = new StackPanel { Children = { heading, lines, row } }
        };
        Ui.Ink(sheet, Border.BackgroundProperty, "PanelBg");
        Ui.Ink(sheet, Border.BorderBrushProperty, "BorderSoft");
        Content = sheet;
    }

    /// <summary>Да/нет: true, если нажато ДА.</summary>
    public static Task<bool> YesNo(Window owner, string title, string message, string tone = "")
        => Show(owner, title, message, true, tone);

    /// <summary>Да/нет, в котором ДА можно дать, только набрав слово. Ждёт владельца.</summary>
    public static async Task<bool> Typed(Window owner, string title, string message,
        string word, string tone = "burn")
        => await new AskDialog(owner, title, message, true, tone, word).ShowDialog<bool>(owner);

    /// <summary>
    /// Runs the dialog in single-button mode and ignores the returned flag.
    /// </summary>
    public static Task Ok(Window owner, string title, string message)
        => Show(owner, title, message, false, "");

    private static async Task<bool> Show(Window owner, string title, string message, bool yesNo, string tone)
        => await new AskDialog(owner, title, message, yesNo, tone).ShowDialog<bool>(owner);
}
