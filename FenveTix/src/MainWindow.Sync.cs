/*
 * Builds the project sidebar, the projects-root menu and the sync page of the main window. Sidebar
 * rows register their count pills in _sidePills, which ShowSideCount later updates for the open
 * project. The root menu and SetProjectsRoot change the root or replace the registry file, then
 * reload through ReloadRegistry. BuildSync lays out the remote list, form, access column and
 * operation bar. UpdateSync then refills the list from git and relabels the PUSH button that
 * BuildSync created under the automation id "op_push".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using FenveTix.Core;

namespace FenveTix;

public partial class MainWindow
{
    // ---- БОКОВОЙ СПИСОК ПРОЕКТОВ ---------------------------------

    Control SideRow(ProjectItem p)
    {
        // Пометка проекта: отмеченные идут в общую работу над несколькими,
        // их число видно в шапке списка.
        var tick = new CheckBox { IsChecked = _markedProjects.Contains(p.Id), MinWidth = 0, Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(tick, Lang.T("Отметить проект: отмеченные идут в общую работу над несколькими."));
        // The handler edits _markedProjects directly, so the badge shows "marked | total" and is
        // recounted on every toggle; _sideBadge may not exist yet while rows are built.
        tick.IsCheckedChanged += (_, _) =>
        {
            if (tick.IsChecked == true) _markedProjects.Add(p.Id); else _markedProjects.Remove(p.Id);
            if (_sideBadge != null) _sideBadge.Text = $"{_markedProjects.Count} | {_projects.Count}";
        };

        var name = Cell(p.Name); name.Classes.Add("side");
        var count = new TextBlock();
        var pill = new Border { Classes = { "pill", "mod" }, Child = count, Margin = new Thickness(6, 0, 0, 0), IsVisible = false, VerticalAlignment = VerticalAlignment.Center };
        // Later rebuilds of the row replace the entry under the same project id, so ShowSideCount
        // always reaches the pill that is currently shown.
        _sidePills[p.Id] = (pill, count);
        // The starting count comes from the batch status "files" value; a missing, non-numeric or
        // zero value leaves the pill hidden.
        if (_batchStatus.TryGetValue(p.Id, out var d) && int.TryParse(d["files"]?.ToString(), out var fc) && fc > 0)
        { count.Text = fc.ToString(); pill.IsVisible = true; }
        var row = Cells(SideColumns, tick, name, pill);
        row.MinHeight = 24; row.Margin = new Thickness(8, 0, 8, 0);
        ToolTip.SetTip(row, $"{p.Name}\n{p.Source}");
        return row;
    }

    // Пилюля списка несёт лишь число: заголовок своего проекта говорит его имя
    void ShowSideCount()
    {
        if (_project == null || !_sidePills.TryGetValue(_project.Id, out var pill)) return;
        // With no loaded state the count is 0, and a zero count hides the pill rather than showing
        // "0".
        int n = _state?.Files.Count ?? 0;
        pill.Count.Text = n.ToString();
        pill.Border.IsVisible = n > 0;
    }

    // Корень под точкой левой кнопкой: как в проводнике - меню. Импорт и экспорт
    // реестра здесь, у самого корня, которому реестр подчинён
    void ShowRootTip()
    {
        if (_rootButton == null) return;
        // The current root path is added on its own line only when it is non-empty.
        ToolTip.SetTip(_rootButton, Lang.T("Корень проектов - папка, где лежат живые проекты: на неё смотрят панель папок и поиск проектов, в ней лежит реестр hub_projects.json - у каждого корня свой. Нажмите, чтобы сменить.") + (_rootPath.Length > 0 ? "\n" + _rootPath : ""));
    }

    void OpenRootMenu()
    {
        if (_rootButton == null) return;
        // Первым пунктом - сам корень серой подписью. «Сделать корнем» - лишь когда
        // в панели папок выбрана папка, которая корнем ещё не стала
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        menu.Items.Add(new MenuItem { Header = Lang.F("Корень проектов: {0}", _rootPath.Length > 0 ? _rootPath : "-"), IsEnabled = false });
        menu.Items.Add(new Separator());
        // A picked folder is only considered while the projects section is shown, and it is
        // offered only when it differs from the current root; otherwise the item opens the folder
        // panel for picking.
        var picked = _settings.Section == "projects" ? PickedFolder() : null;
        if (picked != null && !Same(picked, _rootPath))
        {
            var it = new MenuItem { Header = Lang.F("Сделать корнем: {0}", picked) };
            it.Click += (_, _) => SetProjectsRoot(picked);
            menu.Items.Add(it);
        }
        else
        {
            var it = new MenuItem { Header = Lang.T("Выбрать в панели папок…") };
            it.Click += (_, _) => PickProjectsRoot();
            menu.Items.Add(it);
        }
        // The reset item appears only when the root was chosen on this machine, and
        // SetProjectsRoot(null) sends the reset variant of the hub command.
        if (_rootChosenHere) { var it = new MenuItem { Header = Lang.F("Вернуть корень по умолчанию: {0}", _rootShipped) }; it.Click += (_, _) => SetProjectsRoot(null); menu.Items.Add(it); }
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = Lang.F("Реестр: {0}", _registryFile.Length > 0 ? _registryFile : "-"), IsEnabled = false });
        var imp = new MenuItem { Header = Lang.T("Импорт реестра из файла…") };
        imp.Click += async (_, _) =>
        {
            var path = await PickFile(Lang.T("Реестр проектов"), new[] { "*.json" }, JsonFileTypes, false);
            if (path == null) return;
            // The file must parse as JSON; the literal null parses to a null node and is rejected,
            // and malformed text throws and is reported in the catch. The copy overwrites the
            // current registry.
            try { var doc = JsonNode.Parse(File.ReadAllText(path)); if (doc != null) File.Copy(path, RegistryFile, true); else { AppendLines(new[] { "[GUI] " + Lang.T("файл не похож на реестр проектов") }, false); return; } }
            catch (Exception ex) { AppendLines(new[] { "[GUI] " + Lang.F("реестр не прочитан: {0}", ex.Message) }, false); return; }
            // After a successful import the folder panel is moved to the registry folder, and the
            // projects are reloaded from the new file.
            FoldersGo(RegistryFolder, "");
            await ReloadRegistry();
        };
        menu.Items.Add(imp);
        var exp = new MenuItem { Header = Lang.T("Экспорт реестра в файл…") };
        exp.Click += async (_, _) =>
        {
            var path = await SaveFile(Lang.T("Реестр проектов"), "hub_projects.json", JsonFileTypes);
            // A cancelled pick leaves no message; a failed copy is reported in the terminal.
            if (path != null) { try { File.Copy(RegistryFile, path, true); } catch (Exception ex) { AppendLines(new[] { "[GUI] " + Lang.F("реестр не записан: {0}", ex.Message) }, false); } }
        };
        menu.Items.Add(exp);
        // «_» в заголовке - клавиша доступа: в путях (hub_projects.json) он удваивается
        foreach (var mi in menu.Items.OfType<MenuItem>()) mi.Header = (mi.Header as string)?.Replace("_", "__");
        menu.ShowAt(_rootButton);
    }

    async Task ReloadRegistry()
    { await LoadProjects(); ShowProject(); ShowSection(); await RefreshState(); }

    void SetProjectsRoot(string folder)
    {
        // Смена корня идёт шагом хаба: его вывод и папки вне раскладки видны в окне
        RunSteps(new[] { HubStep("корень проектов", folder == null ? new[] { "storage", "--reset-projects-root" } : new[] { "storage", "--projects-root", folder }, "Корень проектов этой машины: на него смотрят панель папок и поиск проектов, в нём - его реестр hub_projects.json. Пишется в config\\storage_layout.local.json - в git и в выпуск не идёт.", (code, json) => Then(async () =>
        {
            // A failed hub step changes nothing here; the hub output is already in the terminal.
            if (code != 0) return;
            // The hub may report projects whose folders fall outside the new layout, grouped as
            // source, projection and docs. Each non-empty group becomes one terminal line.
            if (JsonOf(json)?["result"]?["off_layout"] is JsonObject offLayout)
            {
                var lost = new List<string>();
                if (JoinList(offLayout["source"]) is { Length: > 0 } s) lost.Add("[GUI] " + Lang.F("нет папки ИСХОДНИКА: {0}", s));
                if (JoinList(offLayout["projection"]) is { Length: > 0 } g) lost.Add("[GUI] " + Lang.F("GIT-КОПИЯ не в корне GIT-КОПИЙ: {0}", g));
                if (JoinList(offLayout["docs"]) is { Length: > 0 } d) lost.Add("[GUI] " + Lang.F("DOCS не в корне DOCS: {0}", d));
                if (lost.Count > 0) AppendLines(lost, false);
            }
            // _places is cleared before LoadPlaces so that the places are read again for the new
            // root.
            _places = null;
            await LoadPlaces();
            await ReloadRegistry();
            // The folder panel follows the new root only when the projects section is open and a
            // root is set.
            if (_settings.Section == "projects" && _rootPath.Length > 0) FoldersGo(_rootPath, "");
        }))});
    }

    // Синхронизация: список remote, под ним форма нового адреса и доступ;
    // fetch, pull и push - на панели операций
    Control BuildSync()
    {
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 0, 0, 10) };
        head.Children.Add(new TextBlock { Classes = { "pagetitle" }, Text = Upper(Lang.T("СИНХРОНИЗАЦИЯ")) });
        var headAct = new StackPanel { Orientation = Orientation.Horizontal };
        headAct.Children.Add(OpCanon("remotes", "git remote -v", () => null, null, "quiet", true));
        Grid.SetColumn(headAct, 2); head.Children.Add(headAct);
        root.Children.Add(head);

        _remoteList = Rows("remotes");
        // A null item renders as an empty panel rather than failing in RemoteView.
        _remoteList.ItemTemplate = new FuncDataTemplate<RemoteRow>((row, _) => row != null ? RemoteView(row) : new Panel());
        // Заголовок - вне прокрутки списка, по тем же столбцам, что и строки
        var listBox = new DockPanel();
        // This column spec must match the one in RemoteView, or the header and the rows will fall
        // out of line.
        var hd = Heads("26,110,*,64,80,Auto", "", Lang.T("REMOTE"), Lang.T("АДРЕС"), Lang.T("ВИД"), "↑ ↓", "");
        DockPanel.SetDock(hd, Avalonia.Controls.Dock.Top);
        listBox.Children.Add(hd); listBox.Children.Add(_remoteList);
        // Ограничен сверху, как и сам список: при многих remote прокручивается, а не
        // давит форму внизу страницы за пределы видимого
        var pane = new Border { Classes = { "pane" }, Child = listBox, MaxHeight = 170, MinHeight = 90, Margin = new Thickness(0, 0, 0, 10) };
        Grid.SetRow(pane, 1); root.Children.Add(pane);

        // Слева - форма нового remote, справа - доступ
        var formRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*"), };
        Grid.SetRow(formRow, 2); root.Children.Add(formRow);
        formRow.Children.Add(new ScrollViewer { Content = BuildRemoteForm() });

        // Правую колонку заполняет ShowAccess
        _access = new StackPanel { Spacing = 10 };
        var right = new ScrollViewer { Content = _access };
        Grid.SetColumn(right, 2); formRow.Children.Add(right);
        // ShowAccess fills _access, so it must be called after _access is created.
        ShowAccess();

        // The null entry and the growing empty border sit between pull and the push buttons. The
        // push button gets the automation id "op_push", which UpdateSync uses to find it and
        // relabel it.
        SetOps(
            OpCanon("fetch", "fetch всё", () => null, "F2", "", false, null),
            OpCanon("pull", "pull", PullValues, null, "", false, null),
            null,
            Grow(new Border()),
            Op("во все remote", PushAll, Canon.Get("push_all").Tip(null), "net", null, "", "op_push_all", false, Canon.Get("push_all").Short),
            Op(PushLabel(), () => RunCanon("push", PushValues()), Canon.Get("push").Tip(null), "net", null, "fill", "op_push", false, Canon.Get("push").Short));
        // F2 is bound here as well as in the fetch op's shortcut slot, and both run the canonical
        // fetch.
        _keys[Key.F2] = () => RunCanon("fetch");
        return root;
    }

    // Push во все remote: по шагу на каждый. Команда - из канона:
    // здесь ничего не собирается
    void PushAll()
    {
        var root = ActiveRoot(false);
        if (root == null || _remoteNames.Count == 0) { SetStatus("У репозитория нет remote."); return; }
        // Ветка: текущая, а при отсоединённом HEAD - ветка проекта
        string branch = _state?.Branch is { Length: > 0 } && !_state.Detached ? _state.Branch : (_project?.Branch ?? "main");
        var entry = Canon.Get("push_all");
        // Each remote becomes its own step labelled with the remote name, so a failure shows which
        // remote it came from.
        RunSteps(_remoteNames.Select(remote => GitStep(entry, entry.Argv(new() { ["remote"] = remote, ["branch"] = branch }), root, null, "git push → " + remote)).ToArray());
    }

    /// <summary>Надпись PUSH: с ↑N, когда ветка впереди сервера.</summary>
    string PushLabel() => _state is { Ahead: > 0 } st ? "PUSH ↑" + st.Ahead : "PUSH";

    async Task UpdateSync()
    {
        if (_remoteList == null) return;
        var root = ActiveRoot(true);
        // Надпись PUSH следует за ↑N после каждого шага, а не только при сборке страницы
        if (OpsRow.Children.OfType<Button>().FirstOrDefault(b => Avalonia.Automation.AutomationProperties.GetAutomationId(b) == "op_push")?.Content is StackPanel { Children: [_, TextBlock pushLabel, ..] })
            pushLabel.Text = PushLabel();
        // With no active repository the list is emptied, but the PUSH label is still updated
        // first.
        if (root == null) { _remoteList.ItemsSource = null; return; }
        var remotes = await Git.Remotes(root);
        string branch = _state?.Branch ?? "";
        var rows = new List<RemoteRow>();
        foreach (var (name, fetch, push) in remotes)
        {
            var row = new RemoteRow { Name = name, Fetch = fetch, Push = push,
                Kind = fetch.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? "HTTPS"
                     : fetch.Contains("://") && !fetch.StartsWith("ssh") ? "FILE"
                     : fetch.StartsWith("..") || fetch.Contains(@":\") || fetch.StartsWith("/") ? "FILE" : "SSH"
            };
            // Провайдер - по подстроке адреса; у локальных путей его нет
            row.Provider = fetch.Contains("github.com") ? "github" : fetch.Contains("gitlab") ? "gitlab" : fetch.Contains("codeberg") ? "codeberg" : row.Kind == "FILE" ? "" : "forgejo";
            // Расстояние до ветки remote - лишь когда текущая ветка известна
            if (branch.Length > 0) row.Distance = await Git.Distance(root, $"{name}/{branch}");
            rows.Add(row);
        }
        _remoteList.ItemsSource = rows;
        // An empty remote list is replaced by one placeholder row with an empty Name, which
        // RemoteView renders as a note.
        if (rows.Count == 0) _remoteList.ItemsSource = new[] { new RemoteRow { Name = "", Fetch = Lang.T("Remote ещё нет: соберите адрес в форме ниже и нажмите «прописать в репозиторий».") } };
    }

    Control RemoteView(RemoteRow row)
    {
        // Only the placeholder row has an empty Name, so this branch shows its text instead of the
        // column cells.
        if (row.Name.Length == 0) return new TextBlock { Classes = { "note" }, Text = row.Fetch, Margin = new Thickness(10, 8) };
        // Знак провайдера, а без него - значок папки git
        Control typeMark = (row.Provider.Length > 0 ? Icons.Mark(row.Provider, 13) : null) ?? Sign("folder-git", "CrumbInk");
        var addr = Cell(row.Fetch, null, true);
        // The tooltip appears only when a separate push URL differs from the fetch URL.
        if (row.Push.Length > 0 && row.Push != row.Fetch) ToolTip.SetTip(addr, Lang.F("забирает из: {0}\nотправляет в: {1}", row.Fetch, row.Push));
        var kind = Pill(row.Kind, row.Kind == "SSH" ? "info" : row.Kind == "HTTPS" ? "vi" : "");
        var drift = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        // Non-zero ahead and behind counts get their own colours, and zero stays muted; a remote
        // with no measured distance shows a dash.
        if (row.Distance is { } d) { drift.Children.Add(Cell("↑" + d.ahead, d.ahead > 0 ? "GitStaged" : "CrumbInk")); drift.Children.Add(Cell("↓" + d.behind, d.behind > 0 ? "GitNew" : "CrumbInk")); }
        else drift.Children.Add(Cell("—", null, true));
        // Единственное действие строки - fetch с этого remote
        var fetchButton = new Button { Classes = { "tool" }, Content = Sign("cloud-download") };
        ToolTip.SetTip(fetchButton, Lang.T(Canon.Get("fetch_remote").Tip(Canon.Show(Canon.Get("fetch_remote").Argv(new() { ["remote"] = row.Name })))));
        fetchButton.Click += (_, _) => RunCanon("fetch_remote", new() { ["remote"] = row.Name });
        // The row's fetch button is registered in _starters together with the window's other run
        // buttons.
        _starters.Add(fetchButton);
        var r = Cells("26,110,*,64,80,Auto", typeMark, Cell(row.Name, mono: true), addr, kind, drift, fetchButton);
        r.MinHeight = 30;
        return r;
    }
}
