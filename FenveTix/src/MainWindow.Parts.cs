using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using FenveTix.Core;

namespace FenveTix
{
    /// <summary>
    /// Мелкие строительные части страниц: ячейки и строки списков, метки, поля, кнопки операций и их панель.
    /// </summary>
    public partial class MainWindow
    {
        // ===== ячейки и строки =====

        /// <summary>Текст ячейки строки: своя кисть, иначе приглушённая (crumb) или обычная; жирный, моно, вправо.</summary>
        private static TextBlock Cell(string text, string? ink = null, bool crumb = false, bool bold = false, bool mono = false, bool right = false)
        {
            var cell = new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            if (bold) cell.FontWeight = FontWeight.SemiBold;
            if (mono) cell.Classes.Add("mono");
            if (right)
            {
                cell.TextAlignment = TextAlignment.Right;
                cell.HorizontalAlignment = HorizontalAlignment.Right;
            }
            // Без кисти текст берёт цвет окна.
            string? key = ink ?? (crumb ? "CrumbInk" : null);
            return key == null ? cell : cell.Ink(TextBlock.ForegroundProperty, key);
        }

        /// <summary>Строка по столбцам: i-й элемент - в i-й столбец; null - пустой столбец.</summary>
        private static Grid Cells(string columns, params Control?[] cells)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(columns) };
            for (int i = 0; i < cells.Length; i++)
            {
                if (cells[i] is not { } cell) continue;
                cell.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(cell, i);
                grid.Children.Add(cell);
            }
            return grid;
        }

        /// <summary>Заголовки столбцов над списком - по тем же ширинам, что и его строки.</summary>
        private static Grid Heads(string columns, params string[] titles)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(columns), Margin = new Thickness(8, 6, 8, 4) };
            for (int i = 0; i < titles.Length; i++)
            {
                if (titles[i].Length == 0) continue;
                var head = Text(titles[i], "colhead");
                head.TextTrimming = TextTrimming.CharacterEllipsis;
                Grid.SetColumn(head, i);
                grid.Children.Add(head);
            }
            return grid;
        }

        /// <summary>Список строк страницы: id - его имя для автоматизации; строки плотные, без рамок-карточек.</summary>
        private static ListBox Rows(string id)
        {
            var list = new ListBox { Classes = { "rows" }, Background = Brushes.Transparent, SelectionMode = SelectionMode.Single };
            AutomationProperties.SetAutomationId(list, id);
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            // Отступы строк задают сами их виды.
            list.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(Layoutable.MinHeightProperty, 0.0),
                },
            });
            return list;
        }

        /// <summary>Метка-плашка: ok, mod, bad, info, vi или без вида.</summary>
        private static Border Pill(string text, string kind = "")
        {
            var pill = new Border
            {
                Classes = { "pill" },
                Child = new TextBlock { Text = Lang.T(text) },
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            if (kind.Length > 0) pill.Classes.Add(kind);
            return pill;
        }

        /// <summary>Подсказка на месте пустого содержимого.</summary>
        private static TextBlock Note(string text) =>
            new() { Classes = { "note" }, Text = Lang.T(text), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 8) };

        /// <summary>Тонкая вертикальная черта между группами.</summary>
        private static Border VSep(double height) =>
            new Border { Width = 1, Height = height, Margin = new Thickness(6, 0), VerticalAlignment = VerticalAlignment.Center }
                .Ink(Border.BackgroundProperty, "SepInk");

        /// <summary>Буква состояния файла git, цветом своего вида.</summary>
        private static TextBlock Letter(char letter, bool staged = false) =>
            new TextBlock
            {
                Classes = { "mono" },
                Text = letter.ToString(),
                FontWeight = FontWeight.Bold,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            }.Ink(TextBlock.ForegroundProperty, LetterInk(letter, staged));

        /// <summary>Кисть буквы: конфликт, вне профиля, удалён, в индексе, новый, переименован, изменён.</summary>
        private static string LetterInk(char letter, bool staged) => letter switch
        {
            'U' => "BurnInk",
            '-' => "GitOut",
            'D' => "GitDeleted",
            _ when staged => "GitStaged",
            '?' or 'A' => "GitNew",
            'R' or 'C' => "GitRenamed",
            _ => "GitModified",
        };

        /// <summary>Когда: сегодня - часы, в этом году - день и часы, раньше - дата.</summary>
        private static string When(DateTime when)
        {
            DateTime now = DateTime.Now;
            return when.Date == now.Date ? when.ToString("HH:mm")
                : when.Year == now.Year ? when.ToString("dd.MM HH:mm")
                : when.ToString("dd.MM.yyyy");
        }

        // ===== поля и переключатели =====

        /// <summary>Поле ввода: подсказка внутри, значение, ширина (NaN - по месту), всплывающая подсказка, имя для автоматизации.</summary>
        private static TextBox Field(string placeholder, string value = "", double width = double.NaN, string hint = "", string automationId = "")
        {
            var box = new TextBox
            {
                PlaceholderText = Lang.T(placeholder),
                Text = value,
                Width = width,
                VerticalAlignment = VerticalAlignment.Center,
            };
            if (hint.Length > 0) ToolTip.SetTip(box, Lang.T(hint));
            if (automationId.Length > 0) AutomationProperties.SetAutomationId(box, automationId);
            return box;
        }

        /// <summary>Элемент, который на панели операций занимает всё свободное место.</summary>
        private static T Grow<T>(T control) where T : Control
        {
            control.Classes.Add("grow");
            control.HorizontalAlignment = HorizontalAlignment.Stretch;
            return control;
        }

        /// <summary>Кнопка выбора из ряда: горит выбранная, щелчок гасит соседние и делает своё.</summary>
        private static ToggleButton Chip(string label, bool on, Action click, string? tip = null)
        {
            var chip = new ToggleButton { Classes = { "switch", "chip" }, Content = Lang.T(label), IsChecked = on };
            if (tip != null) ToolTip.SetTip(chip, Lang.T(tip));
            chip.Click += (_, _) =>
            {
                if (chip.Parent is Panel row)
                    foreach (ToggleButton other in row.Children.OfType<ToggleButton>())
                        if (other != chip && other.Classes.Contains("chip")) other.IsChecked = false;
                chip.IsChecked = true;
                click();
            };
            return chip;
        }

        // ===== операции =====

        /// <summary>
        /// Кнопка операции: точка риска, надпись, короткая метка команды и клавиша. Входит в _starters:
        /// пока идёт шаг или открыт вопрос, ApplyBusy её выключает. automationId - имя для автоматизации.
        /// </summary>
        private Button Op(string label, Action run, string tip, string risk, string? key = null, string style = "",
            string? automationId = null, bool small = false, string? mark = null)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            if (risk.Length > 0)
            {
                Ellipse dot = RiskDot(risk);
                dot.VerticalAlignment = VerticalAlignment.Center;
                content.Children.Add(dot);
            }
            string text = Lang.T(label);
            content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            // Метка команды не повторяет то, что уже сказано в надписи.
            if (mark is { Length: > 0 } && !text.Contains(mark, StringComparison.OrdinalIgnoreCase))
                content.Children.Add(new TextBlock { Classes = { "mono", "caption" }, Text = mark, VerticalAlignment = VerticalAlignment.Center });
            if (key is { Length: > 0 })
                content.Children.Add(new TextBlock { Classes = { "caption" }, Text = key, VerticalAlignment = VerticalAlignment.Center });
            var button = new Button { Classes = { "op" }, Content = content, VerticalAlignment = VerticalAlignment.Center };
            if (style.Length > 0) button.Classes.Add(style);
            if (small) button.Classes.Add("small");
            if (tip.Length > 0) ToolTip.SetTip(button, Lang.T(tip));
            if (automationId is { Length: > 0 }) AutomationProperties.SetAutomationId(button, automationId);
            button.Click += (_, _) => run();
            _starters.Add(button);
            return button;
        }

        private Button Op(string label, Func<Task> run, string tip, string risk, string? key = null, string style = "",
            string? automationId = null, bool small = false, string? mark = null) =>
            Op(label, (Action)(async () => await run()), tip, risk, key, style, automationId, small, mark);

        /// <summary>Операция канона: подсказка, риск и метка - из его записи, запуск - RunCanon со значениями на момент щелчка.</summary>
        private Button OpCanon(string id, string label, Func<Dictionary<string, object?>?> values, string? key = null,
            string style = "", bool small = false, string? mark = null)
        {
            CanonEntry entry = Canon.Get(id);
            return Op(label, () => RunCanon(id, values()), entry.Tip(), entry.Risk, key, style, "op_" + id, small, mark ?? entry.Short);
        }

        /// <summary>Группа операций под подписью своего цвета.</summary>
        private static Control OpGroup(string title, string ink, params Control[] ops)
        {
            var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (Control op in ops)
            {
                op.Margin = new Thickness(0, 0, 6, 6);
                wrap.Children.Add(op);
            }
            var group = new StackPanel { Spacing = 4 };
            group.Children.Add(Text(title, "grouphead").Ink(TextBlock.ForegroundProperty, ink));
            group.Children.Add(wrap);
            return group;
        }

        /// <summary>Панель операций страницы: по порядку, null - черта между группами, Grow - на всё свободное место.</summary>
        private void SetOps(params Control?[] ops)
        {
            OpsRow.Children.Clear();
            OpsRow.ColumnDefinitions.Clear();
            foreach (Control? op in ops)
            {
                Control part = op ?? VSep(20);
                bool grow = op != null && op.Classes.Contains("grow");
                OpsRow.ColumnDefinitions.Add(new ColumnDefinition(grow ? new GridLength(1, GridUnitType.Star) : GridLength.Auto));
                if (op != null) part.Margin = new Thickness(0, 0, 6, 0);
                part.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(part, OpsRow.ColumnDefinitions.Count - 1);
                OpsRow.Children.Add(part);
            }
        }
    }
}
