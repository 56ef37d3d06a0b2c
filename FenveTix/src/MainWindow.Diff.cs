using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FenveTix.Core;
using FenveTix.Views;
using Path = System.IO.Path;

namespace FenveTix;

public partial class MainWindow : Window
{

    // ===== панель файлов =====

    private Control FileView(FileRow row)
    {
        // A row with a heading is a group header, not a file, and gets only its title.
        if (row.Head.Length > 0)
        {
            return new TextBlock { Classes = { "grouphead" }, Text = row.Head, Margin = new Thickness(8, 8, 8, 3) };
        }
        Control icon;
        if (!row.IsDir)
        {
            // У файла на месте иконки стоит точка отметки: она видна, только если файл отмечен.
            icon = Ui.Ink(new Ellipse { Width = 7, Height = 7, IsVisible = _marked.Contains(row.Path), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, Shape.FillProperty, "Tangerine");
        }
        else
        {
            icon = Sign("folder", "GitModified");
        }
        // A file outside the profile shows "-" in place of its letter and the "GitOut" colour;
        // rows without a letter get no letter cell.
        Control? letter = row.Letter != 0 ? Letter(row.Out ? '-' : row.Letter, row.Staged) : null;
        string? letterInk = row.Out ? "GitOut" : row.Letter == 0 ? null : LetterInk(row.Letter, row.Staged);
        DockPanel info = new() { VerticalAlignment = VerticalAlignment.Center };
        // In "all" mode rows sit inside their folder, so only the file name is shown; other modes
        // show the full relative path.
        TextBlock name = Cell(row.Up ? ".." : _settings.PanelMode == "all" ? Path.GetFileName(row.Path) : row.Path, letterInk, false, false);
        if (row.Letter == 'D')
        {
            name.TextDecorations = TextDecorations.Strikethrough;
        }
        if (row.IsDir)
        {
            name.FontWeight = FontWeight.SemiBold;
        }
        if (row.Out)
        {
            Border tag = Pill("вне профиля", "");
            tag.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(tag, Dock.Right);
            info.Children.Add(tag);
        }
        info.Children.Add(new FadeBox(name) { VerticalAlignment = VerticalAlignment.Center });
        StackPanel counts = new() { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        if (row.Add > 0)
        {
            counts.Children.Add(Cell("+" + row.Add, "GitStaged", false, false));
        }
        if (row.Del > 0)
        {
            counts.Children.Add(Cell("−" + row.Del, "GitDeleted", false, false));
        }
        // A negative size means no size is shown, for example for folders.
        TextBlock size = Cell(row.Size >= 0 ? SizeText(row.Size) : "", null, true, false);
        // Columns are dot or folder sign, letter, name, counts, size; letter may be null when the
        // row has none.
        Grid grid = Cells(
            "20,24,*,70,64",
            icon, letter, info, counts, size);
        grid.MinHeight = 25;
        // Подсказка: для файла вне профиля — причина, иначе путь и дата изменения.
        if (row.Out)
        {
            ToolTip.SetTip(grid, Lang.F(
                "Вне профиля ({0}): в GIT-КОПИЮ и в коммит через Hub Manager этот файл не попадёт. Так в Git не уходят сборки, логи и секреты.",
                row.OutReason));
        }
        else if (row.Path.Length > 0)
        {
            string date = row.Modified != null ? "\n" + row.Modified.Value.ToString("dd.MM.yyyy HH:mm") : "";
            ToolTip.SetTip(grid, row.Path + date);
        }
        return grid;
    }

    /// <summary>Размер файла в подходящих единицах: байты/КБ/МБ.</summary>
    private static string SizeText(long bytes)
    {
        // Example: 1536 bytes gives "1,5 КБ" (culture-dependent separator), 3145728 bytes gives "3
        // МБ"; under 1024 bytes are shown whole.
        if (bytes < 1024)
        {
            return bytes + Lang.T(" Б");
        }
        if (bytes < 1024L * 1024)
        {
            return (bytes / 1024.0).ToString("0.#", Lang.Culture) + Lang.T(" КБ");
        }
        return (bytes / (1024.0 * 1024)).ToString("0.#", Lang.Culture) + Lang.T(" МБ");
    }

    /// <summary>Клавиши по выбранной строке: Пробел/Insert отмечают файл, Enter открывает строку, Backspace в «Всё» поднимается на уровень выше.</summary>
    private void OnPanelKey(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (_files?.SelectedItem is not FileRow row)
        {
            return;
        }
        if (e.Key == Avalonia.Input.Key.Space || e.Key == Avalonia.Input.Key.Insert)
        {
            // Пробел и Insert переключают отметку файла; Insert ещё и переходит к следующей строке.
            if (row.Head.Length == 0 && !row.Up && !row.IsDir)
            {
                // Remove returns false when the path was not marked, so one call toggles the mark.
                if (!_marked.Remove(row.Path))
                {
                    _marked.Add(row.Path);
                }
                // The index is saved before ShowFiles rebuilds the list so the same position can
                // be selected again; Insert moves one row down but never past the last row.
                int index = _files!.SelectedIndex;
                ShowFiles();
                _files!.SelectedIndex = e.Key == Avalonia.Input.Key.Insert ? Math.Min(index + 1, _rows.Count - 1) : index;
                // The rebuild dropped the focused row; once laid out, the selected row takes the focus
                // so the next key reaches it.
                _files.UpdateLayout();
                _files.ContainerFromIndex(_files.SelectedIndex)?.Focus();
            }
            e.Handled = true;
            return;
        }
        if (e.Key == Avalonia.Input.Key.Enter)
        {
            OpenRow();
            e.Handled = true;
            return;
        }
        if (e.Key == Avalonia.Input.Key.Back && _settings.PanelMode == "all" && _browse.Length > 0)
        {
            GoUp();
            e.Handled = true;
        }
    }
    /// <summary>Enter: «..» — наверх, папка в «Всё» — заходит внутрь, обычный файл — открывает в VS Code.</summary>
    private void OpenRow()
    {
        if (_files?.SelectedItem is not FileRow row)
        {
            return;
        }
        if (row.Up)
        {
            GoUp();
            return;
        }
        if (row.IsDir && _settings.PanelMode == "all")
        {
            _browse = row.Path;
            // Entering a folder clears the selection so the previous file's key does not carry
            // into the new listing.
            _selected = "";
            ShowFiles();
            return;
        }
        if (!row.IsDir)
        {
            OpenInCode(Path.Combine(LayerFolder(), row.Path));
        }
    }
    private void GoUp()
    {
        // Going up cuts the last "/" segment; at the top level (no slash, or slash at index 0)
        // browsing returns to the root. The folder just left is selected again through the "dir:"
        // key.
        int slash = _browse.LastIndexOf('/');
        _selected = "dir:" + _browse;
        _browse = slash > 0 ? _browse[..slash] : "";
        ShowFiles();
    }
    // === правая панель: разница выбранного файла ===
    /// <summary>Карточка разницы: шапка сверху, под ней тело. Карточка создаётся один раз, при смене файла меняется только её содержимое.</summary>
    private Control BuildDiff()
    {
        _diffHead = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(10, 7, 8, 6), VerticalAlignment = VerticalAlignment.Center };
        _diffBody = new Panel();
        DockPanel inner = new();
        Border head = new() { Classes = { "hsep" }, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0), Child = _diffHead };
        DockPanel.SetDock(head, Dock.Top);
        inner.Children.Add(head);
        inner.Children.Add(_diffBody);
        return new Border { Classes = { "pane" }, Child = inner, Margin = new Thickness(0, 0, 0, 10) };
    }
    /// <summary>Пусто — шапка без кнопок, тело подсказывает, что выбрать.</summary>
    private void ShowNoDiff()
    {
        // The card may not be built yet; then there is nothing to clear.
        if (_diffHead == null || _diffBody == null)
        {
            return;
        }
        _diffHead.Children.Clear();
        _diffHead.Children.Add(Text("РАЗНИЦА", "blocktitle"));
        _diffBody.Children.Clear();
        // The note depends on state: no status loaded yet, a clean working folder, or files
        // present but none selected.
        _diffBody.Children.Add(Note(_state == null ? "Здесь будет разница выбранного файла." : _state.Files.Count == 0 ? "Изменений нет: рабочая папка совпадает с последним коммитом." : "Выберите файл слева - здесь будет его разница: что добавлено (зелёным) и что убрано."));
    }
    /// <summary>Разница выбранного файла: шапка с именем, режимами сравнения и кнопками, под ней сама разница.</summary>
    private async Task ShowDiff(FileRow row)
    {
        if (_diffHead == null || _diffBody == null)
        {
            return;
        }
        string? root = ActiveRoot(true);
        if (root == null)
        {
            return;
        }
        // Each call takes a new request number; after the await only the newest call may fill the
        // card, so a slow diff for an earlier file cannot overwrite the current one.
        int ask = ++_diffAsk;
        // В режиме «Всё» у файла без изменений показывается его содержимое целиком.
        string mode = row.Group switch
        {
            "staged" => "cached",
            "new" => "new",
            _ when _settings.PanelMode == "all" && row.Letter == 0 => "file",
            _ => _diffMode == "head" ? "head" : "work",
        };
        // Для файла в индексе выбранный режим «против HEAD» остаётся в силе.
        if (row.Group == "staged" && _diffMode == "head")
        {
            mode = "head";
        }
        // New files and whole-file views are read from disk since Git has no diff for them; a
        // failed Git answer shows its error text in place of the diff.
        string text = mode is "new" or "file" ? ReadText(Path.Combine(root, row.Path)) : await Git.Diff(root, row.Path, mode) is GitAnswer answer ? answer.Ok ? answer.Out : answer.Err : "";
        if (ask != _diffAsk)
        {
            return; // пока ждали, выбран другой файл
        }
        // Шапка и тело заполняются заново, сама карточка остаётся.
        _diffHead.Children.Clear();
        _diffHead.Children.Add(Sign("file-text"));
        _diffHead.Children.Add(new TextBlock { Text = Path.GetFileName(row.Path), FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center });
        if (row.Letter != 0)
        {
            _diffHead.Children.Add(Letter(row.Letter, row.Staged));
        }
        if (row.Add > 0)
        {
            _diffHead.Children.Add(Cell("+" + row.Add, "GitStaged", false, false));
        }
        if (row.Del > 0)
        {
            _diffHead.Children.Add(Cell("−" + row.Del, "GitDeleted", false, false));
        }
        // Mode switches are offered only where several comparisons can differ; new and unchanged
        // files have a single view.
        if (row.Group is "changed" or "staged" or "conflict")
        {
            // Режим разницы — три переключателя рядом.
            StackPanel modeSwitches = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 0, 0) };
            foreach ((string m, string label, string id) in new[] { ("work", "НЕ В ИНДЕКСЕ", "diff"), ("cached", "В ИНДЕКСЕ", "diff_cached"), ("head", "ПРОТИВ HEAD", "diff_head") })
            {
                Avalonia.Controls.Primitives.ToggleButton item = new() { Classes = { "switch" }, Content = Lang.T(label), IsChecked = mode == m, Margin = new Thickness(0, 0, 3, 0) };
                if (Canon.Find(id) is CanonEntry def)
                {
                    ToolTip.SetTip(item, Lang.T(def.Tip(Canon.Show(def.Argv(new Dictionary<string, object?> { ["path"] = row.Path })))));
                }
                // Switching mode is remembered, the list is redrawn and the diff is rebuilt for
                // the row then selected; the row is looked up again because ShowFiles rebuilds
                // _rows.
                item.Click += async (_, _) =>
                {
                    _diffMode = m;
                    Git.Remember("view", "diffmode", m);
                    _files?.InvalidateVisual();
                    ShowFiles();
                    // This indexes _rows with SelectedIndex, so it relies on a row being selected
                    // after ShowFiles.
                    if (_rows[_files!.SelectedIndex] is FileRow selectedRow)
                    {
                        await ShowDiff(selectedRow);
                    }
                };
                modeSwitches.Children.Add(item);
            }
            _diffHead.Children.Add(modeSwitches);
        }
        // Кнопки файла: авторство строк, история, открыть в VS Code.
        StackPanel tools = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 0) };
        Button blame = new() { Classes = { "tool" }, Content = Sign("scan-search") };
        ToolTip.SetTip(blame, Lang.T(Canon.Get("blame").Tip()));
        blame.Click += (_, _) => RunCanon("blame", new() { ["path"] = row.Path });
        Button hist = new() { Classes = { "tool" }, Content = Sign("history") };
        ToolTip.SetTip(hist, Lang.T("История этого файла: какие коммиты его меняли - раздел ИСТОРИЯ."));
        hist.Click += (_, _) =>
        {
            // The history button narrows ИСТОРИЯ to this file: BuildHistory then opens the file view.
            _historyFile = row.Path;
            SelectSection("history");
        };
        Button openFile = new() { Classes = { "tool" }, Content = Sign("file-text") };
        ToolTip.SetTip(openFile, Lang.T("Открыть файл в VS Code."));
        openFile.Click += (_, _) => OpenInCode(Path.Combine(root, row.Path));
        tools.Children.Add(blame);
        tools.Children.Add(hist);
        tools.Children.Add(openFile);
        _diffHead.Children.Add(tools);
        _diffBody.Children.Clear();
        _diffBody.Children.Add(DiffView(text, mode is "new" or "file", mode == "file"));
    }
    private static string ReadText(string file)
    {
        try
        {
            FileInfo info = new(file);
            // Missing files read as empty; files over 1,000,000 bytes and files containing any
            // zero byte are not decoded. Any exception becomes a '\0'-prefixed message so DiffView
            // can tell it from real text.
            return !info.Exists ? "" : info.Length > 1_000_000
                ? "\0big"
                : File.ReadAllBytes(file) is byte[] bytes ? (Array.IndexOf(bytes, (byte)0) >= 0 ? "\0binary" : Encoding.UTF8.GetString(bytes)) : "";
        }
        catch (Exception x) { return "\0" + x.Message; }
    }
    /// <summary>Разница построчно: номера строк старой и новой версии и цветной фон добавлений и удалений.</summary>
    private static Control DiffView(string text, bool whole, bool plain)
    {
        if (text.StartsWith('\0'))
        {
            return Note(text == "\0binary" ? "Двоичный файл: его разница не показывается." : text == "\0big" ? "Файл больше мегабайта: откройте его в VS Code." : text[1..]);
        }
        List<DiffLine> rows = new();
        if (whole)
        {
            int n = 0;
            foreach (string l in text.Replace("\r\n", "\n").Split('\n').Take(4000))
            {
                rows.Add(new DiffLine(plain ? "" : "add", "", (++n).ToString(), l));
            }
        }
        else
        {
            // a and b are the running old and new line numbers; each "@@" hunk header resets them,
            // then context lines advance both, "-" lines only a, "+" lines only b.
            int a = 0, b = 0;
            // A file in conflict gets a combined diff ("diff --cc", "@@@ -1,3 -1,3 +1,7 @@@"): one
            // sign column for each parent, as many as the hunk header's '@' less one.
            int signs = 1;
            bool inHunk = false;
            foreach (string l in text.Replace("\r\n", "\n").Split('\n').Take(6000))
            {
                // Git's file headers carry no line content, so they are dropped before numbering
                // starts; "--- " and "+++ " must be skipped there or they would be taken for a
                // deleted and an added line. Inside a hunk they are such lines ("-- x" removed).
                inHunk &= !l.StartsWith("diff --");
                if (!inHunk && (l.StartsWith("diff --") || l.StartsWith("index ") || l.StartsWith("--- ") || l.StartsWith("+++ ")
                    || l.StartsWith("new file") || l.StartsWith("deleted file") || l.StartsWith("similarity") || l.StartsWith("rename ")))
                {
                    continue;
                }
                int cut = Math.Min(signs, l.Length);
                if (l.StartsWith("@@"))
                {
                    inHunk = true;
                    signs = l.TakeWhile(c => c == '@').Count() - 1;
                    // Only the start lines are read; the counts after the commas are optional in a
                    // hunk header and unused. Example: "@@ -12,5 +14,7 @@" gives a = 12, b = 14; a
                    // combined header's further "-" ranges are skipped, a is the first parent's.
                    Match hunk = Regex.Match(l, @"@@ -(\d+)(?:,\d+)? (?:-\d+(?:,\d+)? )*\+(\d+)");
                    if (hunk.Success)
                    {
                        a = int.Parse(hunk.Groups[1].Value);
                        b = int.Parse(hunk.Groups[2].Value);
                    }
                    rows.Add(new DiffLine("hunk", "", "", l));
                }
                // A "+" in any sign column means the line is in the result only, a "-" that it left it.
                // The old number is the first parent's, so it counts only where the first column
                // says that parent has the line (" +" kept from it, "-" removed from it).
                else if (l[..cut].Contains('+'))
                {
                    rows.Add(new DiffLine("add", l[0] == '+' ? "" : (a++).ToString(), (b++).ToString(), l[cut..]));
                }
                else if (l[..cut].Contains('-'))
                {
                    rows.Add(new DiffLine("del", l[0] == '-' ? (a++).ToString() : "", "", l[cut..]));
                }
                else if (l.StartsWith('\\'))
                {
                    rows.Add(new DiffLine("hunk", "", "", l));
                }
                else if (l.Length > 0 || b > 0)
                {
                    rows.Add(new DiffLine("", (a++).ToString(), (b++).ToString(), l[cut..]));
                }
            }
            // Splitting on '\n' leaves an empty last piece after the final newline; trailing empty
            // context rows are removed so no numbered blank line appears at the end.
            while (rows.Count > 0 && rows[^1].Kind == "" && rows[^1].Text.Length == 0)
            {
                rows.RemoveAt(rows.Count - 1);
            }
            // An empty diff means this compare mode has nothing, not that the file is unchanged,
            // so the note points to the other modes.
            if (rows.Count == 0)
            {
                return Note("Разницы нет: этот вид сравнения пуст (возможно, изменения целиком в другом месте - в индексе или в рабочей папке).");
            }
        }
        ItemsControl body = new()
        {
            ItemsSource = rows,
            ItemsPanel = new Avalonia.Controls.Templates.FuncTemplate<Panel>(() => new VirtualizingStackPanel()),
            ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<DiffLine>((line, _) =>
            {
                if (line == null)
                {
                    return new Panel();
                }
                // Columns: old number, new number, sign, text. Numbers are right-aligned so digits
                // line up.
                Grid row = new() { ColumnDefinitions = new ColumnDefinitions("40,40,16,*") };
                if (line.Kind == "add")
                {
                    Ui.Ink(row, Panel.BackgroundProperty, "DiffAddBg");
                }
                else if (line.Kind == "del")
                {
                    Ui.Ink(row, Panel.BackgroundProperty, "DiffDelBg");
                }
                else if (line.Kind == "hunk")
                {
                    Ui.Ink(row, Panel.BackgroundProperty, "DiffHunkBg");
                }
                TextBlock Column(string value, int column, string ink, TextAlignment align = TextAlignment.Left)
                {
                    TextBlock cell = new() { Text = value, TextAlignment = align };
                    Grid.SetColumn(cell, column);
                    Ui.Ink(cell, TextBlock.ForegroundProperty, ink);
                    row.Children.Add(cell);
                    return cell;
                }
                Column(line.Old, 0, "CrumbInk", TextAlignment.Right);
                Column(line.New, 1, "CrumbInk", TextAlignment.Right);
                // Context and hunk rows get an empty sign, so the deletion colour on them has no
                // visible effect.
                Column(line.Kind == "add" ? "+" : line.Kind == "del" ? "−" : "", 2, line.Kind == "add" ? "GitStaged" : "GitDeleted");
                Column(line.Text, 3, line.Kind == "hunk" ? "LogExplain" : "TextMain").TextWrapping = TextWrapping.NoWrap;
                return row;
            }, false),
        };
        // Размер шрифта разницы берётся из темы.
        Ui.Ink(body, TextBlock.FontSizeProperty, "FontLog");
        return new ScrollViewer { Content = body, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
    }
}
