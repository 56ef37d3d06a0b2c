/*
 * Runs typed command lines and drives the folder browser pane of the main window. SendCommand
 * trims the command box text, asks for confirmation on destructive git calls or shell text
 * matching Dangerous, records the line in history, and then either queues it or hands it to
 * StartCommand. StartCommand builds a git, cmd or PowerShell Launch and passes one Step to
 * RunSteps, and NextCommand runs queued lines one at a time. The folder browser shares _foldersAt
 * (current path, empty meaning the drive list), _foldersQuick (name filter) and _foldersPick (row
 * to reselect) between BuildFolders, ShowFolders and the list handlers. LoadPlaces fills the place
 * chips from the hub's storage answer. TakeShots steps through sections set by environment
 * variables, saves a PNG of each and closes the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using FenveTix.Core;
using FenveTix.Views;

namespace FenveTix;

public partial class MainWindow
{
    /// <summary>
    /// Builds the history flyout as a search box over a scrollable rows panel, and CommandHistory
    /// fills those rows; clearing the search on Opening makes every open start with the full list.
    /// </summary>
    void WireCommandHistory()
    {
        var search = new TextBox { Classes = { "masks" }, PlaceholderText = Lang.T("поиск по списку"),
            MinHeight = 24, Height = 24, Padding = new Thickness(8, 0), VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center };
        PixelGrid.Field(search);
        var rows = new StackPanel { Spacing = 2 };
        var panel = new StackPanel { Children =
        {
            search,
            new ScrollViewer { Content = rows, MaxHeight = 380, Margin = new Thickness(0, 6, 0, 0),
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled },
        } };
        var flyout = new Flyout { Content = panel, Placement = PlacementMode.TopEdgeAlignedRight };
        CommandHistoryButton.Flyout = flyout;
        flyout.Opening += (_, _) => search.Text = "";
        flyout.Opened += (_, _) =>
        {
            // На открытии фокус уходит в окошко запуска: печатаешь мимо поиска. Поиск берёт фокус
            // сам, как только список на экране.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => search.Focus());
        };
        // Взять, закрепить, убрать; закреплённые - первыми.
        CommandHistory(panel, rows, search, flyout);
    }

    /// <summary>
    /// The line is refused when it is empty, or when the shell is pwsh and no PowerShell program
    /// path is set; both cases return before anything is saved.
    /// </summary>
    async void SendCommand()
    {
        string text = (CommandBox.Text ?? "").Trim();
        if (text.Length == 0) { SetStatus("Введите команду."); return; }
        if (_commands.Shell == "pwsh" && Paths.Ps.Length == 0)
        {
            AppendLines(new[] { "[GUI] " + Lang.T("нет PowerShell программы: App\\BriterelPs.exe не собран (install\\Build-App.cmd)") });
            return;
        }
        // The working folder comes from ActiveRoot(true) first, then the layer folder if it exists
        // on disk, and otherwise Paths.Root.
        string folder = ActiveRoot(true) ?? (Directory.Exists(LayerFolder()) ? LayerFolder() : Paths.Root);
        bool asked = false;
        // Each git call found in the text is priced, and only destructive ones prompt; a single
        // "no" cancels the whole line, even when earlier calls were approved.
        foreach (List<string> call in TypedCommand.GitCalls(_commands.Shell, text))
        {
            (bool destructive, string? reasonKey) = TypedCommand.Cost(call);
            if (!destructive) continue;
            // Marking that a question was asked keeps the shell-level Dangerous check below from
            // prompting a second time for the same line.
            asked = true;
            // Глагол есть в карточке: спрашиваем на его языке.
            bool yes = reasonKey != null && Canon.Find(reasonKey) is { } known ? await Confirm(known, call) : await ConfirmLoss(call);
            if (!yes) return;
        }
        // Команда в оболочке: ловим очевидно опасное и спрашиваем.
        if (!asked && _commands.Shell != "git" && Dangerous.IsMatch(text))
        {
            // _asking is raised around the dialog and reset in finally, so ApplyBusy shows the
            // modal state and clears it even if the dialog throws.
            _asking = true; ApplyBusy();
            bool ok;
            try
            {
                ok = await AskDialog.YesNo(this, "Опасная команда", $"{text}\n{Lang.T("Эта команда может стереть незакоммиченную работу или переписать историю, которую видят другие.")}\n{Lang.F("Папка: {0}", folder)}", "burn");
            }
            finally { _asking = false; ApplyBusy(); }
            if (!ok) return;
        }
        TemplateNote.IsVisible = false;
        // The line goes into history and is saved before it runs or is queued, so a queued line
        // stays in history even if it never starts.
        _commands.Ran(text);
        _commands.Last = "";        // ушла - больше не нужно ловить обрыв при закрытии
        _commands.Save();
        // Resets the history recall position so the next recall starts over from the newest entry.
        _recall = -1;
        CommandBox.Text = "";
        if (_runner.Running)
        {
            // Одна папка, один запуск: git ставит блокировку в .git, второй тут же упал бы с отказом.
            _queued.Enqueue((_commands.Shell, text, folder));
            SetStatus(Lang.F("Команда в очереди ({0}): пойдёт, когда закончится текущая.", _queued.Count));
            return;
        }
        StartCommand(_commands.Shell, text, folder);
    }

    /// <summary>
    /// For git, the text is split into arguments and "git" is put in front when missing, so "status
    /// -s" runs as git status -s; a line that splits to nothing returns without running.
    /// </summary>
    void StartCommand(string shell, string text, string folder)
    {
        string shown; Launch launch;
        CanonEntry? entry;
        if (shell == "git")
        {
            List<string> args = SplitArgs(text);
            if (args.Count == 0) return;
            if (args[0] != "git") args.Insert(0, "git");
            launch = ProgramLaunch(args, folder);
            shown = Canon.Show(args);
        }
        else if (shell == "cmd")
        {
            // cmd /d: без автозапуска. 65001 обязателен, иначе кириллица уйдёт криво.
            launch = new Launch { Exe = "cmd.exe",
                Line = "/d /s /c \"chcp 65001 >nul & cmd /d /s /c \"" + text + "\"\"",
                Folder = folder, Env = GitEnv() };
            shown = text;
        }
        else
        {
            // PowerShell runs without logo or profile, with PsStart put in front of the user's
            // text inside -Command.
            launch = new Launch { Exe = Paths.Ps, Args = { "-NoLogo", "-NoProfile", "-Command", PsStart + text },
                Folder = folder, Env = GitEnv() };
            shown = text;
        }
        // For git lines this finds the first Canon entry whose leading literal arguments (at most
        // three, stopping at the first one that holds a '{' placeholder) are an ordinal prefix of
        // the shown line. For example, an entry git, commit, -m, {text} gives "git commit -m",
        // which matches "git commit -m fix". Its What and Undo text go into the step; cmd and
        // PowerShell lines get none.
        entry = shell == "git"
            ? Canon.All.FirstOrDefault(c => c.Args.Count > 1 && c.Args[0] == "git"
                && shown.StartsWith(string.Join(" ", c.Args.TakeWhile(a => !a.Contains('{')).Take(3)), StringComparison.Ordinal))
            : null;
        RunSteps(new Step { Name = shell switch { "git" => "git", "cmd" => "CMD", _ => "PS" } + " · " + Lang.T("строка"),
            Launch = launch, Shown = shown, What = entry?.What ?? "", Undo = entry?.Undo ?? "" });
    }

    static List<string> SplitArgs(string text) => TypedCommand.Split(text);

    /// <summary>
    /// Does nothing while the queue is empty or a run is still going, so queued lines start
    /// strictly one after another in the order they were queued.
    /// </summary>
    void NextCommand()
    {
        if (_queued.Count == 0 || _runner.Running) return;
        (string shell, string text, string folder) = _queued.Dequeue();
        StartCommand(shell, text, folder);
    }

    // Очередь забыть, недописанную строку сохранить.
    void KeepCommand()
    {
        // The queue is cleared even when _commands is not loaded yet; only the saving of the
        // unsent text needs it.
        _queued.Clear();
        if (_commands == null) return;
        // Last keeps the unsent text; SendCommand empties it once a line is sent.
        _commands.Last = (CommandBox.Text ?? "").Trim();
        _commands.Save();
    }

    /// <summary>
    /// Settings come from environment variables: BRITEREL_SHOT_PROJECT picks a project by Id, and
    /// BRITEREL_SHOT_SECTIONS is a comma list with a default set. Files are numbered in order, for
    /// example 01-changes.png and 02-history.png. Any exception is written to error.txt in the
    /// folder, and the window closes in both cases.
    /// </summary>
    async Task TakeShots(string folder)
    {
        Directory.CreateDirectory(folder);
        try
        {
            string id = Environment.GetEnvironmentVariable("BRITEREL_SHOT_PROJECT") ?? "";
            if (id.Length > 0 && _projects.FirstOrDefault(p => p.Id == id) is { } p) await SelectProject(p);
            string[] sections = (Environment.GetEnvironmentVariable("BRITEREL_SHOT_SECTIONS") ?? "changes,history,branches,sync,mirror,projects,service")
                .Split(',', StringSplitOptions.RemoveEmptyEntries);
            int n = 0;
            foreach (string section in sections)
            {
                SelectSection(section);
                await UpdateSection();
                // Pauses after each section update so its content is drawn before the capture.
                await Task.Delay(700);
                SaveShot(Path.Combine(folder, $"{++n:00}-{section}.png"));
            }
            // Два листа кроме разделов: про и настройки.
            if (Environment.GetEnvironmentVariable("BRITEREL_SHOT_SHEETS") == "1")
            {
                // Sheet shots continue the same counter, so with the seven default sections they
                // become 08-about.png and 09-settings.png.
                ToggleSheet("about"); await Task.Delay(400);
                SaveShot(Path.Combine(folder, $"{++n:00}-about.png"));
                ToggleSheet("settings"); await Task.Delay(400);
                SaveShot(Path.Combine(folder, $"{++n:00}-settings.png"));
            }
        }
        catch (Exception exception) { File.WriteAllText(Path.Combine(folder, "error.txt"), exception.ToString()); }
        Close();
    }

    /// <summary>
    /// The bitmap is sized in physical pixels, which is Bounds times RenderScaling, at 96 DPI times
    /// the scale; a 1000×700 window at scale 1.5 gives 1500×1050 pixels at 144 DPI.
    /// </summary>
    void SaveShot(string file)
    {
        double scale = RenderScaling;
        using var bitmap = new Avalonia.Media.Imaging.RenderTargetBitmap(new PixelSize((int)(Bounds.Width * scale), (int)(Bounds.Height * scale)), new Avalonia.Vector(96 * scale, 96 * scale));
        bitmap.Render(this);
        using FileStream stream = File.Create(file);
        bitmap.Save(stream, new Avalonia.Media.Imaging.PngBitmapEncoderOptions());
    }

    // ====================== ПАПКА

    Control BuildFolders()
    {
        // The start folder is chosen only on the first build; an empty result from StartFolder
        // opens the drive list.
        _foldersAt ??= StartFolder();
        _placeRow = new WrapPanel();
        ShowPlaces();

        TextBox find = Field("найти", _foldersQuick, 100, "Сузить список: остаются только папки с этим текстом в имени. Esc - снять.", "folders_quick");
        find.Height = find.MinHeight = 24;
        // Every keystroke stores the filter and re-reads the current folder with it.
        find.TextChanged += (_, _) => { _foldersQuick = find.Text ?? ""; ShowFolders(); };
        // Esc clears the filter, which re-lists through TextChanged, and moves focus to the list.
        find.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            find.Text = "";
            _folderList?.Focus();
            e.Handled = true;
        };
        var up = new Button { Classes = { "tool" }, Content = Sign("corner-left-up"), Margin = new Thickness(4, 0, 0, 0) };
        ToolTip.SetTip(up, Lang.T("Наверх - в папку выше (Backspace)."));
        AutomationProperties.SetAutomationId(up, "folders_up");
        up.Click += (_, _) => FoldersUp();
        var reload = new Button { Classes = { "tool" }, Content = Sign("refresh-cw"), Margin = new Thickness(4, 0, 0, 0) };
        ToolTip.SetTip(reload, Lang.T("Перечитать папку."));
        reload.Click += (_, _) => ShowFolders();
        // Места слева, за ними поиск и две кнопки.
        var bar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
            Margin = new Thickness(8, 7, 8, 6),
        };
        // The place chips sit in the star column and take whatever width the search box and the
        // two buttons leave.
        bar.Children.Add(_placeRow);
        Grid.SetColumn(find, 1); bar.Children.Add(find);
        Grid.SetColumn(up, 2); bar.Children.Add(up);
        Grid.SetColumn(reload, 3); bar.Children.Add(reload);
        _folderCrumbs = new TextBlock { Classes = { "caption" } };
        var note = new TextBlock { Classes = { "caption" }, Text = Lang.T("Enter - в папку, Backspace - наверх"), Margin = new Thickness(10, 0, 0, 0) };
        DockPanel.SetDock(note, Avalonia.Controls.Dock.Right);
        var crumbs = new DockPanel { Margin = new Thickness(10, 0, 10, 4) };
        crumbs.Children.Add(note);
        crumbs.Children.Add(new FadeBox(_folderCrumbs));
        _folderList = Rows("folders");
        // A null item gets an empty Panel instead of a row view.
        _folderList.ItemTemplate = new FuncDataTemplate<FolderRow>((row, _) => row == null ? new Panel() : FolderView(row));
        _folderList.SelectionChanged += (_, _) =>
        {
            // Selecting ".." clears the remembered pick; any other row stores its path, so
            // ShowFolders reselects it after a re-read.
            if (_folderList.SelectedItem is FolderRow row) _foldersPick = row.Up ? "" : row.Path;
            ShowFolderStatus("");
        };
        _folderList.DoubleTapped += (_, _) => FoldersOpen();
        _folderList.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return) { FoldersOpen(); e.Handled = true; }
            else if (e.Key == Key.Back) { FoldersUp(); e.Handled = true; }
        };
        _folderStatus = new TextBlock { Classes = { "status" } };

        var top = new DockPanel();
        Control head = Heads(FolderColumns, "", "ПАПКА", "ЧТО", "ДАТА");
        // The parts dock to the top in this order; the status docks to the bottom, and the list,
        // added last, fills the space between them.
        foreach (Control part in new Control[] { bar, new Border { Classes = { "hsep" }, Padding = new Thickness(0) }, crumbs, head })
        {
            DockPanel.SetDock(part, Avalonia.Controls.Dock.Top);
            top.Children.Add(part);
        }
        var msg = new FadeBox(_folderStatus) { Margin = new Thickness(10, 5, 10, 6) };
        DockPanel.SetDock(msg, Avalonia.Controls.Dock.Bottom);
        top.Children.Add(msg);
        top.Children.Add(_folderList);
        ShowFolders();
        // Places load once and are not awaited; until they arrive, ShowPlaces has drawn only the
        // drives chip.
        if (_places == null) _ = LoadPlaces();
        return new Border { Classes = { "pane" }, Child = top };
    }

    // С какой папки окно открыть: рядом с папкой проекта, если известна.
    string StartFolder()
    {
        // A known project source opens its parent folder with the source itself preselected, so
        // C:\work\app opens C:\work with app selected; a bad path or any exception falls back to
        // the drive list.
        string? source = _project?.Source;
        if (source != null && source.Length > 0)
        {
            try
            {
                var info = new DirectoryInfo(source);
                if (info.Exists && info.Parent != null) { _foldersPick = info.FullName; return info.Parent.FullName; }
            }
            catch { }
        }
        return "";
    }

    async Task LoadPlaces()
    {
        // Fills the place chips from the hub's "storage" answer. The projects root also feeds the
        // root tip fields. Each of the three roots becomes a chip only when it exists and has a
        // path, named by its last path segment, or by the full path when that segment is empty.
        HubAnswer answer = await Hub.Ask("storage");
        var fixedPlaces = new List<(string, string, string)>();
        if (answer.Json?["result"]?["roots"]?["full_projects_root"] is JsonObject projectsRoot)
        {
            _rootPath = projectsRoot["path"]?.ToString() ?? "";
            _rootShipped = projectsRoot["shipped"]?.ToString() ?? "";
            _rootChosenHere = projectsRoot["chosen_here"]?.GetValue<bool>() ?? false;
            ShowRootTip();
        }
        if (answer.Json?["result"]?["roots"] is JsonObject roots)
        {
            foreach (var (key, why) in new[]
            {
                ("full_projects_root", "Где лежат живые проекты - их ИСХОДНИКИ."),
                ("hub_data_root", "GIT-КОПИИ проектов: чистые зеркала для истории и сервера."),
                ("docs_root", "Слой DOCS: документы проектов для чтения."),
            })
            {
                if (roots[key] is not JsonObject root) continue;
                if (!(root["exists"]?.GetValue<bool>() ?? false)) continue;
                string path = root["path"]?.ToString() ?? "";
                if (path.Length == 0) continue;
                fixedPlaces.Add((Path.GetFileName(path.TrimEnd('\\')) is { Length: > 0 } n ? n : path, path, why));
            }
        }
        // The list is replaced even when the answer had no roots; an empty list means loaded,
        // while null means not loaded yet, which BuildFolders checks.
        _places = fixedPlaces;
        ShowPlaces();
    }

    /// <summary>
    /// Rebuilds the chips with the drives chip first (empty path); a chip is shown as current when
    /// its path is Same as _foldersAt.
    /// </summary>
    void ShowPlaces()
    {
        if (_placeRow == null) return;
        _placeRow.Children.Clear();
        Place("ДИСКИ", "", "Диски этой машины.");
        foreach (var (name, path, why) in _places ?? new List<(string, string, string)>())
            Place(name, path, why);

        void Place(string name, string path, string tip)
        {
            Control chip = Chip(name, Same(_foldersAt ?? "", path), () => FoldersGo(path, ""));
            chip.Margin = new Thickness(0, 0, 4, 2);
            ToolTip.SetTip(chip, Lang.T(tip) + (path.Length > 0 ? "\n" + path : ""));
            _placeRow.Children.Add(chip);
        }
    }

    /// <summary>
    /// An empty path lists the drives; any other path lists a ".." row followed by its subfolders,
    /// sorted by name without case.
    /// </summary>
    void ShowFolders()
    {
        if (_folderList == null) return;
        string at = _foldersAt ?? "";
        var rows = new List<FolderRow>();
        string err = "";
        if (at.Length == 0)
        {
            // Пустой путь - список дисков этой машины.
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                // Reading a drive that is not ready can throw, so such a drive stays in the list
                // with only its name and no date.
                var row = new FolderRow { Path = drive.RootDirectory.FullName, Name = drive.Name.TrimEnd('\\'), Drive = true };
                try
                {
                    if (drive.IsReady)
                    {
                        row.Modified = drive.RootDirectory.LastWriteTime;
                        if (drive.VolumeLabel.Length > 0) row.Name += "  " + drive.VolumeLabel;
                    }
                }
                catch { }
                rows.Add(row);
            }
        }
        else
        {
            rows.Add(new FolderRow { Name = "..", Up = true });
            try
            {
                // Unreadable subfolders are skipped; if the folder itself cannot be listed, the
                // list keeps only ".." and the error message goes to the status line.
                var options = new EnumerationOptions { IgnoreInaccessible = true };
                foreach (DirectoryInfo folder in new DirectoryInfo(at).EnumerateDirectories("*", options).OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
                {
                    // .git folders are hidden, and the quick filter keeps only names that contain
                    // its text, ignoring case.
                    if (folder.Name == ".git") continue;
                    if (_foldersQuick.Length > 0 && !folder.Name.Contains(_foldersQuick, StringComparison.OrdinalIgnoreCase)) continue;
                    var row = new FolderRow { Path = folder.FullName, Name = folder.Name };
                    try { row.Modified = folder.LastWriteTime; } catch { }
                    Known(row);
                    rows.Add(row);
                }
            }
            catch (Exception exception) { err = exception.Message; }
        }
        string pick = _foldersPick ?? "";
        _folderList.ItemsSource = rows;
        // Reselects the remembered pick, and otherwise falls back to the first row, which inside a
        // folder is "..".
        _folderList.SelectedItem = rows.FirstOrDefault(r => !r.Up && Same(r.Path, pick)) ?? rows.FirstOrDefault();
        _folderCrumbs.Text = at.Length == 0 ? Lang.T("Диски этой машины") : at;
        ShowFolderStatus(err);
    }

    // Папка может быть исходником проекта, его зеркалом или слоем документов. Метку берём
    // из путей известных проектов.
    void Known(FolderRow row)
    {
        // The first project and layer whose path matches wins and returns, so only folders outside
        // every project get the Git check.
        foreach (ProjectItem project in _projects)
            foreach (string layer in new[] { "source", "mirror", "docs" })
            {
                string? path = project.Folder(layer);
                if (path == null || path.Length == 0 || !Same(path, row.Path)) continue;
                row.Layer = layer;
                row.Project = project.Name;
                return;
            }
        // Папка вне проектов: отмечаем только, есть ли в ней git.
        row.Git = Directory.Exists(Path.Combine(row.Path, ".git")) || File.Exists(Path.Combine(row.Path, ".git"));
    }

    /// <summary>
    /// Trailing slashes are trimmed and case is ignored, so "C:\Work\" and "c:\work" count as the
    /// same path.
    /// </summary>
    static bool Same(string a, string b) => string.Equals(a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any layer other than mirror or docs, source included, gets the code-folder icon.
    /// </summary>
    static string LayerIcon(string layer) => layer switch
    {
        "mirror" => "folder-git",
        "docs" => "book-open-text",
        _ => "folder-code",
    };

}
