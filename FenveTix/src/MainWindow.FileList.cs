/*
 * Builds the file panel of the main window and fills its list from the current Git state.
 * BuildPanel creates the header (mode switch, quick filter, mark menu, refresh), the path line,
 * the column heads, the list and the status line, and stores them in fields that later calls rely
 * on. ShowFiles rebuilds the list: in "changes" mode it groups the state's files by stage, limited
 * by _stageFilter, and otherwise it lists one folder of the layer through BrowseRows. The stage
 * buttons, mode buttons, quick filter and mask menu change the shared fields _stageFilter,
 * _settings.PanelMode, _quick and _marked, then call ShowFiles. MarkMode and ShowFiles do nothing
 * until BuildPanel has set _modeRow and _files.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.TextInput;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using FenveTix.Core;
using FenveTix.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace FenveTix;

public partial class MainWindow : Window
{
    /// <summary>Кнопка стадии потока: значок, имя и строка под ним. Щелчок сужает список до этой стадии, повторный снимает.</summary>
    private ToggleButton StageButton(string id, string icon, string ink, string name, string line, string tip)
    {
        Border iconFrame = new() { Classes = { "stageicon" }, Child = Sign(icon, ink) };
        StackPanel words = new() { VerticalAlignment = VerticalAlignment.Center, Children = { Text(name, "stagename"), new TextBlock { Classes = { "stageline" }, Text = line } } };
        // The button starts checked only when _stageFilter already equals this stage id.
        ToggleButton stageCell = new() { Classes = { "switch", "stage" }, IsChecked = _stageFilter == id, Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { iconFrame, words } } };
        AutomationProperties.SetAutomationId(stageCell, "stage_" + id);
        ToolTip.SetTip(stageCell, Lang.T(tip));
        stageCell.Click += (_, _) =>
        {
            // The "history" and "server" cells open a section instead of filtering, so they never
            // change _stageFilter.
            if (id == "history") { SelectSection("history"); return; }
            if (id == "server") { SelectSection("sync"); return; }
            // Clicking the active stage goes back to "all". For example, with the filter at
            // "index", clicking "index" gives "all" and clicking "work" gives "work".
            _stageFilter = _stageFilter == id ? "all" : id;
            // The stage filter only affects "changes" mode, so the click switches to that mode,
            // saves it and redraws the mode row.
            if (_settings.PanelMode != "changes") { _settings.PanelMode = "changes"; _settings.Save(); MarkMode(); }
            ShowFlow();
            ShowFiles();
        };
        return stageCell;
    }

    /// <summary>Стрелка между двумя кружками потока: сверху команда, посередине тонкая линия со стрелкой, под ней по-русски.</summary>
    private Control FlowArrow(string canonId, string command, string word)
    {
        StackPanel arrow = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                Ui.Ink(new Border { Width = 38, Height = 1, VerticalAlignment = VerticalAlignment.Center }, Border.BackgroundProperty, "CrumbInk"),
                Sign("chevron-right", "CrumbInk"),
            },
        };
        StackPanel caption = new()
        {
            Margin = new Thickness(6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1,
            Children =
            {
                new TextBlock { Classes = { "flowcmd" }, Text = command },
                arrow,
                new TextBlock { Classes = { "arrowword" }, Text = Lang.T(word), HorizontalAlignment = HorizontalAlignment.Center },
            },
        };
        // The tooltip is set only when the canon has an entry for canonId. An unknown id leaves
        // the caption without a tip.
        CanonEntry entry = Canon.Find(canonId);
        if (entry != null) ToolTip.SetTip(caption, Lang.T(entry.Tip()));
        return caption;
    }

    /// <summary>
    /// Runs once per panel and assigns _modeRow, _crumbs, _files and _panelStatus, which MarkMode,
    /// ShowFiles and BrowseRows then use.
    /// </summary>
    private Control BuildPanel()
    {
        // Переключатель «Изменения / Все файлы». В отдельной строке над кнопками, в обеих группах одной ширины.
        _modeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        // Called after _modeRow is assigned, so the row gets its two buttons here.
        MarkMode();

        TextBox quick = Field("найти (F)", _quick, 120, "Сузить список: остаются только пути с этим текстом. Esc - снять.", "panel_quick");
        quick.Height = quick.MinHeight = 24;
        // Every edit rebuilds the list, and null text is stored as an empty filter.
        quick.TextChanged += (_, _) => { _quick = quick.Text ?? ""; ShowFiles(); };
        // Clearing the text raises TextChanged, which rebuilds the list without a filter. Focus
        // then returns to the list.
        quick.KeyDown += (_, e) => { if (e.Key == Key.Escape) { quick.Text = ""; _files?.Focus(); e.Handled = true; } };
        Button mask = new() { Classes = { "tool" }, Content = Sign("list-checks"), Margin = new Thickness(4, 0, 0, 0) };
        ToolTip.SetTip(mask, Lang.T("Отметить по выбору: все изменённые, все новые, все в индексе, по маске; или снять все отметки."));
        mask.Flyout = MaskMenu();
        Button refreshButton = new() { Classes = { "tool" }, Content = Sign("refresh-cw"), Margin = new Thickness(4, 0, 0, 0) };
        ToolTip.SetTip(refreshButton, Lang.T("Перечитать состояние репозитория (без записи в терминал)."));
        refreshButton.Click += (_, _) => RefreshSoon();

        // Строка над списком: переключатель режима слева, поиск и кнопки - справа.
        Grid head = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"), Margin = new Thickness(8, 7, 8, 6) };
        head.Children.Add(_modeRow);
        Grid.SetColumn(quick, 2);
        head.Children.Add(quick);
        Grid.SetColumn(mask, 3);
        head.Children.Add(mask);
        Grid.SetColumn(refreshButton, 4);
        head.Children.Add(refreshButton);

        // Строка пути: слой › проект › папка или стадия.
        _crumbs = new TextBlock { Classes = { "caption" } };

        _files = Rows("files");
        _files.ItemTemplate = new FuncDataTemplate<FileRow>((row, _) => row != null ? FileView(row) : new Panel());
        _files.SelectionChanged += (_, _) =>
        {
            // Only real entries move the selection and the diff. The ".." row and rows with a
            // non-empty Head leave the previous diff in place.
            if (_files.SelectedItem is FileRow row && !row.Up && row.Head.Length == 0)
            {
                // ShowFiles looks up this key after each rebuild to keep the same row selected.
                _selected = row.Key;
                ShowDiff(row);
            }
        };
        _files.DoubleTapped += (_, _) => OpenRow();
        // Tunnelling, the keys reach the panel before the ListBox takes Space for its own selection.
        _files.AddHandler(KeyDownEvent, OnPanelKey, RoutingStrategies.Tunnel);

        _panelStatus = new TextBlock { Classes = { "status" } };
        // Five columns: two narrow unnamed ones, the name taking the remaining width, "±" at 70
        // and size at 64.
        Grid cols = Heads("20,24,*,70,64", ["", "", Lang.T("ИМЯ"), "±", Lang.T("РАЗМЕР")]);

        DockPanel list = new();
        DockPanel.SetDock(head, Dock.Top);
        list.Children.Add(head);
        // Тонкая линия под строкой с переключателем и поиском.
        Border bar = new() { Classes = { "hsep" }, Padding = new Thickness(0) };
        DockPanel.SetDock(bar, Dock.Top);
        list.Children.Add(bar);
        FadeBox crumbs = new(_crumbs) { Margin = new Thickness(10, 0, 10, 4) };
        DockPanel.SetDock(crumbs, Dock.Top);
        list.Children.Add(crumbs);
        DockPanel.SetDock(cols, Dock.Top);
        list.Children.Add(cols);
        FadeBox status = new(_panelStatus) { Margin = new Thickness(10, 5, 10, 6) };
        DockPanel.SetDock(status, Dock.Bottom);
        list.Children.Add(status);
        // Added last with no dock, so it fills the space between the rows docked at the top and
        // the status line at the bottom.
        list.Children.Add(_files);

        return new Border { Classes = { "pane" }, Child = list };
    }

    /// <summary>
    /// Пересобрать переключатель режима: отмечена кнопка текущего режима, у каждой код "panel_changes"/"panel_all".
    /// </summary>
    private void MarkMode()
    {
        // Also called from the stage button's handler, which may run before the panel is built,
        // so it must tolerate a missing row.
        if (_modeRow == null) return;
        // Both buttons are rebuilt on every call, so their checked state always follows
        // _settings.PanelMode.
        _modeRow.Children.Clear();
        (string id, string name, string tip)[] modes =
        [
            ("changes", "ИЗМЕНЕНИЯ", "Только то, что отличается от последнего коммита, по стадиям: конфликты, в индексе, изменены, новые."),
            ("all", "ВСЕ ФАЙЛЫ", "Папки слоя целиком, с буквой Git у каждого изменённого файла. Enter - в папку, Backspace - наверх."),
        ];
        foreach ((string mode, string name, string tip) in modes)
        {
            ToggleButton button = new() { Classes = { "switch" }, Content = Lang.T(name), IsChecked = _settings.PanelMode == mode, Margin = new Thickness(0, 0, 4, 0) };
            ToolTip.SetTip(button, Lang.T(tip));
            AutomationProperties.SetAutomationId(button, "panel_" + mode);
            // Changing the mode saves it and resets the stage filter to "all", so a stage chosen
            // earlier does not carry over.
            button.Click += (_, _) =>
            {
                _settings.PanelMode = mode;
                _settings.Save();
                _stageFilter = "all";
                MarkMode();
                ShowFlow();
                ShowFiles();
            };
            _modeRow.Children.Add(button);
        }
    }

    /// <summary>
    /// Меню отметки по маске: отмечает строки «Изменения» целыми группами (по стадии) или по расширению, не трогая остальные уже отмеченные.
    /// </summary>
    private MenuFlyout MaskMenu()
    {
        MenuFlyout menu = new() { Placement = PlacementMode.BottomEdgeAlignedRight };
        // Пункт меню: отмечает строки «Изменений», подходящие под условие.
        void add(string name, Func<FileRow, bool> keep)
        {
            MenuItem item = new() { Header = Lang.T(name) };
            item.Click += (_, _) =>
            {
                // Works only in "changes" mode once rows exist. Keys are only added to _marked, so
                // earlier marks stay.
                if (_settings.PanelMode != "changes" || _rows == null) return;
                foreach (FileRow row in _rows)
                    if (!row.Up && row.Head.Length == 0 && keep(row)) _marked.Add(row.Key);
                ShowFiles();
            };
            menu.Items.Add(item);
        }
        add("Отметить все изменённые", r => r.Group == "changed");
        add("Отметить все новые", r => r.Group == "new");
        add("Отметить все в индексе", r => r.Group == "staged");
        // Marks every entry currently held in _rows.
        add("Отметить всё видимое", _ => true);
        // The comparison ignores case, so "README.MD" also matches.
        add("Отметить *.md", r => r.Path.EndsWith(".md", StringComparison.OrdinalIgnoreCase));
        menu.Items.Add(new Separator());
        MenuItem clear = new() { Header = Lang.T("Снять все отметки") };
        clear.Click += (_, _) => { _marked.Clear(); ShowFiles(); };
        menu.Items.Add(clear);
        return menu;
    }

    /// <summary>
    /// Returns _rows unchanged. It is null until ShowFiles first runs.
    /// </summary>
    private IEnumerable<FileRow> VisibleRows() => _rows;

    private void ShowFiles()
    {
        if (_files == null) return;
        List<FileRow> rows = [];
        // Everything below reads this local copy, so a new state assigned during the build cannot
        // mix two states in one list.
        GitState s = _state;                             // снимок: вдруг прилетит свежий, пока собираем
        if (_settings.PanelMode == "changes")
        {
            if (s != null)
            {
                // Conflicts appear only without a stage filter, and each conflict row gets the
                // letter 'U'.
                if (_stageFilter == "all") GroupRows(rows, "conflict", "КОНФЛИКТЫ — поправьте и положите в индекс", s.Files.Where(f => f.Conflict), _ => 'U', false);
                if (_stageFilter is "all" or "index") GroupRows(rows, "staged", "В ИНДЕКСЕ — войдёт в коммит", s.Files.Where(f => f.Staged), f => f.Index, true);
                if (_stageFilter is "all" or "work")
                {
                    // A file staged in the index that also has a working-tree change (Work not
                    // '.') passes both this filter and the staged one, so it is listed in both
                    // groups.
                    GroupRows(rows, "changed", "ИЗМЕНЕНЫ — ещё не в индексе", s.Files.Where(f => !f.Untracked && !f.Conflict && f.Work != '.'), f => f.Work, false);
                    GroupRows(rows, "new", "НОВЫЕ — Git их ещё не знает", s.Files.Where(f => f.Untracked), _ => '?', false);
                }
            }
            // Gives, for example, "layer › project › только индекс". With no project loaded,
            // nothing appears between the two separators.
            _crumbs.Text = Lang.T(LayerName(_settings.Layer)) + " › " + _project?.Name + " › " + Lang.T(_stageFilter switch { "work" => "только рабочая папка", "index" => "только индекс", _ => "только изменения" });
        }
        else
        {
            rows.AddRange(BrowseRows());
        }
        _rows = rows;
        string keep = _selected;
        _files.ItemsSource = rows;
        // The previous key is tried first, then the first entry that is neither a header nor "..".
        // Setting SelectedItem raises SelectionChanged, which shows that row's diff.
        FileRow toSelect = rows.FirstOrDefault(r => r.Key == keep) ?? rows.FirstOrDefault(r => r.Head.Length == 0 && !r.Up);
        if (toSelect != null) _files.SelectedItem = toSelect;
        else ShowNoDiff();
        // Counts all files in the state, not the rows shown after the stage filter.
        int n = s?.Files.Count ?? 0;
        _panelStatus.Text = (s == null ? Lang.T("нет репозитория") : Lang.F("изменений: {0}", n)) + (_marked.Count > 0 ? " · " + Lang.F("отмечено {0}", _marked.Count) : "") + (_outOfProfile.Count > 0 ? " · " + Lang.F("вне профиля {0}", _outOfProfile.Count) : "") + "  ·  " + Lang.T("пробел, Insert - отметить");
    }

    /// <summary>Строки «всех файлов» для текущей папки: её подпапки и файлы по алфавиту, без `.git`, у изменённых - буква.</summary>
    private List<FileRow> BrowseRows()
    {
        List<FileRow> rows = [];
        string layer = LayerFolder();
        // Slashes in the browse path become '›' for display, so "src/ui" shows as "src›ui".
        _crumbs.Text = Lang.T(LayerName(_settings.Layer)) + " › " + _project?.Name + (_browse.Length > 0 ? " › " + _browse.Replace('/', '›') : "");
        // Without a layer folder on disk the list is empty, with no ".." row.
        if (layer.Length == 0 || !Directory.Exists(layer)) return rows;
        string folder = _browse.Length > 0 ? Path.Combine(layer, _browse) : layer;
        // If the remembered subfolder no longer exists, browsing falls back to the layer root.
        if (!Directory.Exists(folder)) { _browse = ""; folder = layer; }
        Dictionary<string, (char letter, bool staged)> markers = new(StringComparer.OrdinalIgnoreCase);
        foreach (GitFile f in _state?.Files ?? [])
        {
            // A file counts as staged here only when it has no unstaged change as well.
            markers[f.Path] = (f.Letter, f.Staged && !f.Unstaged);
            // Папки на пути к изменённому файлу тоже получают букву.
            string[] pieces = f.Path.Split('/');
            // For "a/b/c.txt" this adds "a" and "a/b" with 'M'. TryAdd keeps any entry already
            // present for that path, while a later file entry for the same path overwrites it.
            for (int k = 1; k < pieces.Length; k++)
                markers.TryAdd(string.Join('/', pieces.Take(k)), ('M', false));
        }
        // The ".." row is shown only inside a subfolder.
        if (_browse.Length > 0) rows.Add(new FileRow { Key = "..", Path = "..", Up = true, IsDir = true });
        try
        {
            // Folders come before files and each group is sorted ignoring case. Only a folder
            // named exactly ".git" is hidden.
            IOrderedEnumerable<DirectoryInfo> folders = Directory.EnumerateDirectories(folder).Select(d => new DirectoryInfo(d)).Where(d => d.Name != ".git").OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase);
            IOrderedEnumerable<FileInfo> files = Directory.EnumerateFiles(folder).Select(f => new FileInfo(f)).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase);
            foreach (DirectoryInfo d in folders)
            {
                string path = (_browse.Length > 0 ? _browse + "/" : "") + d.Name;
                // The quick filter matches the entry's own name, not its full path.
                if (_quick == "" || d.Name.Contains(_quick, StringComparison.OrdinalIgnoreCase))
                {
                    // The "dir:" and "file:" prefixes keep a folder's key apart from a file's key
                    // at the same path. Folders get a letter but no group.
                    FileRow row = new() { Key = "dir:" + path, Path = path, IsDir = true, Modified = d.LastWriteTime };
                    if (markers.TryGetValue(path, out (char letter, bool staged) mark)) row.Letter = mark.letter;
                    rows.Add(row);
                }
            }
            foreach (FileInfo f in files)
            {
                string path = (_browse.Length > 0 ? _browse + "/" : "") + f.Name;
                if (_quick == "" || f.Name.Contains(_quick, StringComparison.OrdinalIgnoreCase))
                {
                    FileRow row = new() { Key = "file:" + path, Path = path, Size = f.Length, Modified = f.LastWriteTime };
                    if (markers.TryGetValue(path, out (char letter, bool staged) mark))
                    {
                        row.Letter = mark.letter;
                        row.Staged = mark.staged;
                        // '?' maps to "new", staged-only files to "staged", and every other
                        // changed file to "changed".
                        row.Group = mark.letter == '?' ? "new" : mark.staged ? "staged" : "changed";
                    }
                    rows.Add(row);
                }
            }
        }
        catch (Exception e) { SetStatus(Lang.F("Папка не читается: {0}", e.Message)); }
        return rows;
    }
}
