/*
 * Builds the main window's layer chips and projects page, collects git facts for the chosen layer
 * and shows them as badges and a coach hint. It also reports external tools and opens VS Code or a
 * terminal. SelectLayer saves the layer, clears the old selection and redraws before calling
 * RefreshState. RefreshSoon delays RefreshState with a timer that restarts on each call.
 * RefreshState fills _repoKind, _state, _remoteNames and _layerStates, then calls ShowProject,
 * ShowCounts, ShowCoach and UpdateSection. LoadTools fills _tools, which ShowTools, OpenInCode and
 * the access and check blocks read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FenveTix.Core;
using FenveTix.Views;
using static FenveTix.Core.Ui;

namespace FenveTix;

public partial class MainWindow : Window
{
    // LayerChip: выключатель слоя - значок + слой + ветка + ↑↓, клик - смена слоя
    private ToggleButton LayerChip(string layer)
    {
        // The chip holds an icon and the translated layer name, then either branch facts from
        // _layerStates or a note about the folder from the project record.
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        var icon = layer switch { "mirror" => "folder-git", "docs" => "book-open-text", _ => "folder-code" };
        content.Children.Add(Sign(icon));
        content.Children.Add(new TextBlock { Text = Lang.T(LayerName(layer)), FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center });
        // Branch facts appear only when RefreshState stored a non-null status for this layer, and
        // never for docs. A null status falls through to the folder facts below.
        if (_layerStates.TryGetValue(layer, out var st) && st is not null && layer != "docs")
        {
            content.Children.Add(Sign("git-branch", "CrumbInk"));
            // A detached head shows the literal "HEAD" rather than a branch name.
            content.Children.Add(new TextBlock { Classes = { "caption" }, Text = st.Detached ? "HEAD" : st.Branch });
            if (st.Ahead > 0) content.Children.Add(Ui.Ink(new TextBlock { Text = $"↑{st.Ahead}" }, TextBlock.ForegroundProperty, "GitStaged"));
            if (st.Behind > 0) content.Children.Add(Ui.Ink(new TextBlock { Text = $"↓{st.Behind}" }, TextBlock.ForegroundProperty, "GitNew"));
            // The dot only marks that this layer has changed files; it carries no count.
            if (st.Files.Count > 0) content.Children.Add(Ui.Ink(new Ellipse { Width = 6, Height = 6, VerticalAlignment = VerticalAlignment.Center }, Shape.FillProperty, "GitModified"));
        }
        else if (_project is not null && _project.Layers.TryGetValue(layer, out var info))
        {
            // A note appears only when the folder is missing or the repository is not its own. A
            // missing folder wins, then kind "parent"; any other kind reads as "без git". An own
            // repository without status shows no note.
            if (!info.Present || info.Kind != "own")
                content.Children.Add(new TextBlock { Classes = { "caption" }, Text = Lang.T(!info.Present ? "нет папки" : info.Kind == "parent" ? "внутри чужого" : "без git") });
        }
        // The checked state is taken from the saved layer setting, not from the toggle's own
        // click.
        var toggle = new ToggleButton
        {
            Classes = { "switch", "layer" },
            Content = content,
            IsChecked = _settings.Layer == layer,
        };
        // The id is built from the layer key, so the mirror chip gets "layer_mirror".
        AutomationProperties.SetAutomationId(toggle, "layer_" + layer);
        // The tooltip explains the layer and adds its folder on a second line. When no project is
        // open or the folder is empty, "папка не задана" appears instead.
        ToolTip.SetTip(toggle, Lang.T(layer switch
        {
            "mirror" => "GIT-КОПИЯ - чистое зеркало проекта: только то, что пропускает профиль (код, документы, конфиги без секретов). Свой .git - чистая история для GitHub. Git-команды пойдут сюда.",
            "docs" => "DOCS - слой для чтения: Markdown и тексты для Obsidian, LogSeq или просто папки.",
            _ => "ИСХОДНИК - живой проект целиком, источник истины, свой .git. Git-команды пойдут сюда.",
        }) + "\n" + (_project?.Folder(layer) is { Length: > 0 } folder ? folder : Lang.T("папка не задана")));
        // The handler does not await the returned task.
        toggle.Click += (_, _) => SelectLayer(layer);
        return toggle;
    }

    private async Task SelectLayer(string layer)
    {
        // While a command runs, the setting stays unchanged. ShowProject is still called before
        // returning.
        if (_runner.Running) { SetStatus("Идёт команда: слой сменится, когда она закончится."); ShowProject(); return; }
        _settings.Layer = layer;
        _settings.Save();
        // The selected file, marks and commit belong to the previous layer's repository, so they
        // are dropped before the redraw.
        _selected = "";
        _marked.Clear();
        _commit = null;
        ShowProject();
        ShowSection();
        // The view is redrawn first with the old facts. RefreshState then reads the new layer and
        // redraws again.
        await RefreshState();
    }

    // RefreshSoon: сбор фактов после быстрых действий (индекс, проекты) - без ожидания F5
    private void RefreshSoon(int milliseconds = 400)
    {
        // No refresh is scheduled without an open project or before Canon has loaded.
        if (_project is null || !Canon.Loaded) return;
        // Each call stops the pending timer and starts a new one. A burst of calls therefore ends
        // in one refresh, fired by the last call's interval.
        _refreshTimer?.Stop();
        // Math.Max turns zero or negative delays into 1 ms.
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Max(1, milliseconds)) };
        // The tick stops its own timer so it fires once. The refresh task is discarded.
        _refreshTimer.Tick += (_, _) => { _refreshTimer?.Stop(); _ = RefreshState(); };
        _refreshTimer.Start();
    }

    private async Task RefreshState()
    {
        // A call made during a refresh only sets _refreshAgain. The running loop then makes one
        // more pass, so overlapping requests merge instead of running side by side.
        if (_refreshing) { _refreshAgain = true; return; }
        _refreshing = true;
        try
        {
            do
            {
                _refreshAgain = false;
                var folder = LayerFolder();
                (_repoKind, _repoTop) = folder.Length > 0 ? await Git.Kind(folder) : ("missing", "");
                // Status and remotes are read only for kind "own". In every other case _state is
                // null and the remote list is empty. Only this layer asks for counts.
                _state = _repoKind == "own" ? await Git.Status(folder, counts: true) : null;
                _remoteNames = _repoKind == "own" ? [.. (await Git.Remotes(folder)).Select(r => r.Name)] : [];
                // Only source and mirror are checked, so docs never gets an entry in _layerStates.
                foreach (var layer in new[] { "source", "mirror" })
                {
                    // The selected layer reuses the status just read rather than querying git
                    // twice.
                    if (layer == _settings.Layer)
                        _layerStates[layer] = _state;
                    else
                    {
                        var other = _project?.Folder(layer) ?? "";
                        // Another layer gets a status only when its folder is set and git reports
                        // it as its own repository. Otherwise it stores null.
                        _layerStates[layer] = other.Length > 0 && (await Git.Kind(other)).Kind == "own" ? await Git.Status(other) : null;
                    }
                }
                // Every pass redraws, so a repeated pass replaces facts shown by the one before.
                ShowProject();
                ShowCounts();
                ShowCoach();
                await UpdateSection();
            }
            while (_refreshAgain);
        }
        finally { _refreshing = false; }
    }

    private void ShowCounts()
    {
        // The badge is blank at zero changes and shows "3" for three changed files.
        var changes = _state?.Files.Count ?? 0;
        SetBadge("changes", changes > 0 ? changes.ToString() : "", "mod");
        // Ahead wins over behind. Ahead 2 and behind 5 shows "↑2"; "↓5" would appear only with
        // nothing ahead.
        var sync = _state is { Ahead: > 0 } s ? $"↑{s.Ahead}" : _state is { Behind: > 0 } b ? $"↓{b.Behind}" : "";
        SetBadge("sync", sync, "info");
        // An underway operation marks the branches badge with "!".
        SetBadge("branches", _state?.Underway is { Length: > 0 } ? "!" : "", "bad");
        ShowSideCount();
    }

    private void ShowCoach()
    {
        string text;
        var s = _state;
        // The checks run from the broadest blocker down to the calmest state, and the first match
        // wins. A merge with conflicts gets the merge hint, not the plain conflict count. The
        // missing-upstream hint is skipped for a detached head.
        if (_project is null)
            text = "Выберите проект или создайте учебную лабораторию: ПРОЕКТЫ.";
        else if (_repoKind == "missing")
            text = "Папки слоя нет: укажите её в ПРОЕКТЫ → ЗАПИСЬ.";
        else if (_repoKind is "none" or "parent")
            text = "Это ещё не репозиторий: ОБСЛУЖИВАНИЕ → git init. Потренироваться - ПРОЕКТЫ → УЧЕБНАЯ ЛАБОРАТОРИЯ.";
        else if (s is null)
            text = "Git не ответил: подробности - git status в терминале.";
        else if (s.Underway == "merge" && s.ConflictCount > 0)
            text = Lang.F("Идёт слияние, конфликтов: {0}. Поправьте файлы с буквой U, F5 - в индекс, затем КОММИТ. Или ВЕТКИ → git merge --abort.", s.ConflictCount);
        else if (s.Underway.Length > 0)
            text = Lang.F("Идёт {0}: доведите его коммитом или прервите - ВЕТКИ → «если застряли».", s.Underway);
        else if (s.ConflictCount > 0)
            text = Lang.F("Конфликтов: {0}. Поправьте файлы с буквой U и положите их в индекс (F5).", s.ConflictCount);
        else if (s.StagedCount > 0)
            text = Lang.F("В индексе {0}: напишите тему внизу и нажмите КОММИТ (Ctrl+Enter).", s.StagedCount);
        else if (s.ChangedCount + s.NewCount > 0)
            text = Lang.F("Изменено {0}, новых {1}: отметьте файлы пробелом и нажмите F5 - в индекс.", s.ChangedCount, s.NewCount);
        else if (s.NoCommits)
            text = "Репозиторий пуст: создайте файл, положите в индекс (F5) и сделайте первый коммит.";
        else if (s.Ahead > 0 && s.Behind > 0)
            text = Lang.F("Ветка разошлась с сервером: у вас {0}, там {1}. Сначала ВЕТКИ → слияние, потом PUSH.", s.Ahead, s.Behind);
        else if (s.Ahead > 0)
            text = Lang.F("Ветка впереди сервера на {0}: СИНХРОНИЗАЦИЯ → PUSH.", s.Ahead);
        else if (s.Behind > 0)
            text = Lang.F("На сервере новых коммитов: {0}. СИНХРОНИЗАЦИЯ → pull.", s.Behind);
        else if (s.Upstream.Length == 0 && !s.Detached)
            text = "У ветки нет пары на сервере: ВЕТКИ → push -u, или СИНХРОНИЗАЦИЯ → новый remote.";
        else
            text = "Всё закоммичено и отправлено. Можно работать дальше.";
        // The tooltip repeats the full translated hint.
        CoachText.Text = Lang.T(text);
        ToolTip.SetTip(CoachRow, CoachText.Text);
    }

    private async Task LoadTools()
    {
        // The tool facts come from the hub's "tools" answer as JSON.
        _tools = (await Hub.Ask("tools")).Json;
        ShowTools();
        // Колонка доступа и блок проверок могли собраться до ответа: gh, glab и движок хэшей берутся из этих фактов
        ShowAccess();
        ShowChecks();
    }

    // ShowTools: только внешние программы
    private void ShowTools()
    {
        // The row is rebuilt on every call and stays empty until _tools is set.
        ToolRow.Children.Clear();
        if (_tools is null) return;
        foreach (var (key, icon, title) in new[]
        {
            ("git", "git", "git"),
            ("gh", "github", "gh"),
            ("glab", "gitlab", "glab"),
            ("blake3", "", "BLAKE3"),
            ("vscode", "vscodium", "VS Code"),
        })
        {
            var fact = _tools[key] as JsonObject;
            // A tool counts as found only when its "found" value is true. A missing entry counts
            // as not found.
            var found = fact?["found"]?.GetValue<bool>() == true;
            // A trailing Windows build suffix is cut, so "2.45.1.windows.1" becomes "2.45.1".
            var version = Regex.Replace(fact?["version"]?.ToString() ?? "", @"\.windows\.\d+$", "");
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            content.Children.Add(Ui.Ink(new Ellipse { Width = 7, Height = 7, VerticalAlignment = VerticalAlignment.Center }, Shape.FillProperty, found ? "DotOk" : "DotIdle"));
            // BLAKE3 has no icon name, and a null mark is skipped.
            if (icon.Length > 0) { var mark = Icons.Mark(icon, 12); if (mark is not null) content.Children.Add(mark); }
            // A found tool reads "git 2.45.1", while VS Code shows only its title. A missing one
            // reads "gh —".
            content.Children.Add(new TextBlock { Classes = { "caption" }, Text = found ? (version.Length > 0 && key != "vscode" ? $"{title} {version}" : title) : $"{title} —" });
            var card = new Border { Classes = { "fact" }, Child = content };
            // For a found tool the tooltip shows its detected path, or the title when no path was
            // given.
            ToolTip.SetTip(card, !found ? Lang.F("{0} не найден на этой машине.", title) : fact?["path"]?.ToString() ?? title);
            ToolRow.Children.Add(card);
        }
    }

    private void OpenInCode(string folder)
    {
        // && binds tighter than ||, so the call is refused for an empty path or when neither a
        // folder nor a file exists there.
        if (folder.Length == 0 || !Directory.Exists(folder) && !File.Exists(folder)) { SetStatus("Папки слоя нет."); return; }
        // Without a detected path, the bare "code" name is started and must be found on PATH.
        var code = (_tools?["vscode"] as JsonObject)?["path"]?.ToString() ?? "";
        try
        {
            // Started through cmd so that a "code" launcher script on PATH is found when no path
            // was detected; /d skips AutoRun commands. /s strips only the outer pair of quotes, so
            // the quoted editor and folder keep theirs even when both hold spaces.
            Process.Start(new ProcessStartInfo("cmd.exe")
            { Arguments = "/d /s /c \"\"" + (code.Length > 0 ? code : "code") + "\" \"" + folder + "\"\"", UseShellExecute = false, CreateNoWindow = true });
        }
        catch (Exception ex) { SetStatus(Lang.F("VS Code не открылся: {0}", ex.Message)); }
    }

    // OpenTerminal: только просмотр - git в окне у живого проекта
    private void OpenTerminal(string command = "git status --short --branch")
    {
        var folder = LayerFolder();
        // The terminal needs an existing layer folder as its working directory.
        if (folder.Length == 0 || !Directory.Exists(folder)) { SetStatus("Папки слоя нет."); return; }
        try
        {
            // /k keeps the window open after the command. chcp 65001 switches the console to the
            // UTF-8 code page before git prints.
            Process.Start(new ProcessStartInfo("cmd.exe")
            { Arguments = "/k \"chcp 65001 >nul & " + command + "\"", WorkingDirectory = folder, UseShellExecute = true });
        }
        catch (Exception ex) { SetStatus(Lang.F("Терминал не открылся: {0}", ex.Message)); }
    }

    // ---------- Проекты: мозг - папки, орбита - состояние ----------
    private Control BuildProjects()
    {
        // The folder panel takes a fixed 380-pixel column, and the registry fills the rest after a
        // 10-pixel gap.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("380,10,*") };
        grid.Children.Add(BuildFolders());

        // The right side stacks a title, the project table, and a record-and-lab pair.
        var right = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), [Grid.ColumnProperty] = 2 };
        grid.Children.Add(right);
        right.Children.Add(new TextBlock
        {
            Classes = { "pagetitle" },
            Text = Upper(Lang.T("ПРОЕКТЫ")) + "  → " + Lang.T("РЕЕСТР"),
            Margin = new Thickness(0, 0, 0, 10),
        });
        _projectList = Rows("projects");
        // A null item renders as an empty panel.
        _projectList.ItemTemplate = new FuncDataTemplate<ProjectItem>((p, _) => p is null ? new Panel() : ProjectView(p));
        _projectList.SelectionChanged += (_, _) =>
        {
            if (_projectList.SelectedItem is ProjectItem p) ShowRecord(p);
        };
        _projectList.DoubleTapped += (_, _) =>
        {
            // A double tap opens the project and then switches to the changes section. The
            // continuation can run off the UI thread, so the switch is posted to the dispatcher.
            if (_projectList.SelectedItem is ProjectItem p)
                _ = SelectProject(p).ContinueWith(_ => Dispatcher.UIThread.Post(() => SelectSection("changes")));
        };
        var dock = new DockPanel();
        var head = Heads(ProjectColumns, "", Lang.T("ПРОЕКТ"), Lang.T("ВЕТКА"), Lang.T("СОСТОЯНИЕ"), "↑", Lang.T("GIT-КОПИЯ"), Lang.T("СЛОИ"));
        DockPanel.SetDock(head, Dock.Top);
        dock.Children.Add(head);
        dock.Children.Add(_projectList);
        var pane = new Border { Classes = { "pane" }, Child = dock, Margin = new Thickness(0, 0, 0, 10) };
        Grid.SetRow(pane, 1);
        right.Children.Add(pane);

        var pair = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*") };
        _record = new StackPanel();
        pair.Children.Add(_record);
        var lab = BuildLab();
        Grid.SetColumn(lab, 2);
        pair.Children.Add(lab);
        Grid.SetRow(pair, 2);
        right.Children.Add(pair);

        // The clone field sits between the ops, and Clone reads its address.
        _cloneUrl = Grow(Field("адрес репозитория для клона", "", double.NaN, "Адрес репозитория: git@github.com:owner/repo.git или https://... Клон ляжет в папку, выбранную в панели слева, и станет проектом реестра.", "clone_url"));
        SetOps(
            Op("статус всех", () => Batch("status"),
                "git status по всем проектам реестра - там, где живёт история: в GIT-КОПИИ, если в ней свой .git, иначе в ИСХОДНИКЕ. Чисто, изменено, ошибки - в таблицу и в терминал.", "read", "F2", "", "batch_status"),
            Op("планы зеркал", () => Batch("mirror-plan"), "План зеркала для каждого проекта: сколько скопировать, обновить, удалить.", "read", null, "", "batch_plan"),
            Op("секреты", () => Batch("safety"), "Проверка секретов и тяжёлых файлов во всех проектах.", "read", null, "", "batch_safety"),
            Op("сверка", () => Batch("verify"), "Сверка ИСХОДНИКА и GIT-КОПИИ всех проектов по BLAKE3.", "read", null, "", "batch_verify"),
            null,
            Op("найти в папке", () => ScanFolder(), "Находит проекты в папке, выбранной в панели слева, и в её вложенных папках и дописывает их в реестр. Папки не трогает.", "local", null, "", "projects_scan"),
            _cloneUrl,
            Op("клонировать", () => Clone(), Canon.Get("clone").Tip(), "net", null, "", "projects_clone"),
            null,
            Op("workspace", () => RunHubStep("workspace", new[] { "workspace" }, "Общий .code-workspace для VS Code со всеми проектами реестра."),
                "Общий .code-workspace для VS Code со всеми проектами реестра.", "local", null, "", "projects_workspace"),
            Op("почистить реестр", CleanRegistry, "Убирает из реестра записи без папки ИСХОДНИКА и дубли. Сами папки не удаляет. Перед записью покажет, что уйдёт.", "local", null, "burn", "projects_clean"));
        // F2 runs the same batch status as the "статус всех" button.
        _keys[Key.F2] = () => Batch("status");
        return grid;
    }

    private async Task UpdateProjects()
    {
        if (_projectList is null) return;
        ShowFolders();
        // A fresh list is assigned on each call, so the control sees a new source.
        _projectList.ItemsSource = _projects.ToList();
        // The open project is reselected when it is still in the registry, else the first entry.
        // An empty registry clears the record panel.
        var pick = _projects.FirstOrDefault(p => p.Id == _project?.Id) ?? _projects.FirstOrDefault();
        if (pick is not null) _projectList.SelectedItem = pick;
        else ShowRecord(null);
        // Nothing else is awaited; this line only completes the async method.
        await Task.CompletedTask;
    }
}
