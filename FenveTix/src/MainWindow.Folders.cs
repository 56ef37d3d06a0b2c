/*
 * Drives two panels of the main window: a folder browser and a git history view. The folder side
 * draws rows with icons and tooltips and moves through folders by setting `_foldersAt` and
 * `_foldersPick` and then redrawing. The history side builds a page with view tabs, a branch-scope
 * switch, a text finder, a commit list and a details pane. `UpdateHistory` runs the git query for
 * the current view and parses its delimited output into `_historyCommits`. `ShowCommits` then
 * filters that cached list and lays out the graph, and `CommitView` with `RefChip` draws each row
 * and its ref chips.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using FenveTix.Core;
using FenveTix.Views;
using static FenveTix.Core.Lang;

namespace FenveTix;

public partial class MainWindow
{
    Control FolderView(FolderRow row)
    {
        string icon, tint;
        // The checks are ordered and the first match wins, so a row that has a layer and is also a
        // git folder shows the layer icon and layer pill, not the git ones.
        if (row.Up)
        {
            icon = "corner-left-up";
            tint = "CrumbInk";
        }
        else if (row.Drive)
        {
            icon = "hard-drive";
            tint = "CrumbInk";
        }
        else if (row.Layer.Length > 0)
        {
            icon = LayerIcon(row.Layer);
            tint = "Quasar";
        }
        else if (row.Git)
        {
            icon = "folder-git-2";
            tint = "GitModified";
        }
        else
        {
            icon = "folder";
            tint = "CrumbInk";
        }

        var name = Cell(row.Name, null, false, row.Layer.Length > 0 || row.Drive);
        // The pill is null when the row has neither a layer nor its own git repository.
        Control pill = row.Layer.Length > 0 ? Pill(LayerName(row.Layer), "ok")
            : row.Git ? Pill("git", "info")
            : null;
        // A row with no `Modified` value gets an empty date cell instead of a formatted time.
        var grid = Cells(FolderColumns,
            Sign(icon, tint), name, pill, Cell(row.Modified == null ? "" : When(row.Modified.Value), null, true));
        grid.MinHeight = 25;
        // The up row gets no tooltip. Other rows show their path, plus a second line with the
        // project and layer for layer rows or a note for git rows.
        if (!row.Up)
            ToolTip.SetTip(grid, row.Path +
                (row.Layer.Length > 0 ? "\n" + F("Проект реестра: {0}", row.Project) + " · " + T(LayerName(row.Layer))
                   : row.Git ? "\n" + T("Свой репозиторий Git; в реестре его нет - «найти в папке» внесёт его.") : ""));
        return grid;
    }

    void ShowFolderStatus(string trouble = "")
    {
        if (_folderStatus is null)
            return;
        // A non-empty `trouble` replaces the whole status with the read error and skips the folder
        // count.
        if (trouble.Length > 0)
        {
            _folderStatus.Text = F("Папка не читается: {0}", trouble);
            return;
        }
        // Counts only real entries, leaving out the up row. If `ItemsSource` is not a
        // `List<FolderRow>` (or there is no list), the count is 0.
        var n = (_folderList?.ItemsSource as System.Collections.Generic.List<FolderRow>)?.Count(r => !r.Up) ?? 0;
        // An empty or null `_foldersAt` means the list shows drives, so the count is labelled as
        // drives instead of folders.
        _folderStatus.Text = ((_foldersAt ?? "").Length == 0 ? F("дисков: {0}", n) : F("папок: {0}", n))
            + (PickedFolder() is { } picked ? " · " + F("выбрана: {0}", picked) : "");
        ToolTip.SetTip(_folderStatus, _folderStatus.Text);
    }

    string PickedFolder()
    {
        // A selected real row wins, then the current folder. At drive level with nothing selected
        // the result is null, and no picked suffix appears in the status.
        if (_folderList?.SelectedItem is FolderRow row && !row.Up)
            return row.Path;
        return _foldersAt is { Length: > 0 } ? _foldersAt : null;
    }

    void FoldersGo(string folder, string pick)
    {
        // `_foldersPick` is the path to reselect after the move: `FoldersUp` passes the folder
        // being left, and `FoldersOpen` passes an empty string.
        _foldersAt = folder;
        _foldersPick = pick;
        ShowPlaces();
        ShowFolders();
        _folderList?.Focus();
    }

    void FoldersOpen()
    {
        // Does nothing when nothing is selected.
        if (_folderList?.SelectedItem is not FolderRow row)
            return;
        if (row.Up)
            FoldersUp();
        else
            FoldersGo(row.Path, "");
    }

    /// <summary>Up from a drive lands on "/", and "up" stops at the root.</summary>
    void FoldersUp()
    {
        // At drive level `_foldersAt` is empty, so up does nothing.
        if (_foldersAt is not { Length: > 0 } at)
            return;
        var parent = "";
        try
        {
            // For /home/u the parent is /home, and /home/u is passed as the pick. For a root,
            // `Parent` is null and the target becomes "", the drive listing. Any exception from
            // `DirectoryInfo` also falls back to "".
            parent = new DirectoryInfo(at).Parent?.FullName ?? "";
        }
        catch
        {
        }

        FoldersGo(parent, at);
    }

    Control BuildHistory()
    {
        // If a file history was requested, the page opens on the file tab instead of the last
        // chosen view.
        if (_historyFile.Length > 0)
            _historyView = "file";

        var head = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            Margin = new Avalonia.Thickness(0, 0, 0, 10),
        };
        _historyTabs = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(_historyTabs);
        var scope = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(0, 0, 8, 0) };
        // Each chip captures its own `all` value. Clicking one sets the scope, redraws the section
        // and reloads history without awaiting it.
        foreach (var (all, name, tip) in new[]
                 {
                     (true, "ВСЕ ВЕТКИ", "Граф всех веток: локальных и с сервера."),
                     (false, "ТЕКУЩАЯ", "Только история текущей ветки."),
                 })
            scope.Children.Add(Chip(name, _historyAll == all, () =>
            {
                _historyAll = all;
                ShowSection();
                _ = UpdateHistory();
            }, tip));
        Grid.SetColumn(scope, 2);
        head.Children.Add(scope);
        var find = Field("искать в сообщениях", _historyFind, 190,
            "Оставить коммиты, в сообщении, авторе или хэше которых есть этот текст.", "history_find");
        // Typing only refilters the cached commits through `ShowCommits`; git is not run again.
        find.TextChanged += (_, _) =>
        {
            _historyFind = find.Text ?? "";
            ShowCommits();
        };
        Grid.SetColumn(find, 3);
        head.Children.Add(find);
        MarkHistoryTabs();

        var lists = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,330") };

        _commits = Rows("commits");
        _commits.ItemTemplate = new FuncDataTemplate<CommitRow>((row, _) => row is null ? new Panel() : CommitView(row));
        // The selected hash is kept in `_commit` so that `ShowCommits` can reselect the same
        // commit after a reload or a refilter.
        _commits.SelectionChanged += (_, _) =>
        {
            if (_commits.SelectedItem is CommitRow row)
            {
                _commit = row.Commit.Hash;
                ShowCommit(row.Commit);
            }
        };
        var graph = new DockPanel();
        // These widths match the ones `CommitView` uses when a graph lane is drawn, so the
        // headings line up with the cells.
        var colhead = Heads("74,*,90,112,58",
            T("ГРАФ"), T("СООБЩЕНИЕ"), T("АВТОР"), T("КОГДА"), T("ХЭШ"));
        DockPanel.SetDock(colhead, Avalonia.Controls.Dock.Top);
        graph.Children.Add(colhead);
        graph.Children.Add(_commits);
        lists.Children.Add(new Border { Classes = { "pane" }, Child = graph });

        _commitDetails = new StackPanel { Spacing = 9, Margin = new Avalonia.Thickness(12, 10) };
        var detailsPane = new Border { Classes = { "pane" }, Child = new ScrollViewer { Content = _commitDetails } };
        Grid.SetColumn(detailsPane, 2);
        lists.Children.Add(detailsPane);

        var page = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        page.Children.Add(head);
        Grid.SetRow(lists, 1);
        page.Children.Add(lists);

        // The text typed here supplies the name used by the branch-here and tag-here operations
        // through `RefValues`.
        _refField = Grow(Field("имя ветки или тега для выбранного коммита", "", double.NaN,
            "Имя для «ветка отсюда» и «тег здесь»: ветка - feature/имя, тег - projection-v0.1.2.", "history_ref"));
        SetOps(OpCanon("show", "показать", () => CommitValues(), "F3"),
            OpCanon("log", "лента", () => null),
            OpCanon("reflog", "reflog", () => null),
            null,
            _refField,
            OpCanon("branch_at", "ветка отсюда", () => RefValues("new_branch"), null, "quiet"),
            OpCanon("tag_at", "тег здесь", () => RefValues("tag"), null, "quiet"),
            null,
            OpCanon("revert", "revert", () => CommitValues()));
        // F3 runs the same show operation as the button, with the same commit values.
        _keys[Avalonia.Input.Key.F3] = () => RunCanon("show", CommitValues());

        return page;
    }

    void MarkHistoryTabs()
    {
        if (_historyTabs is null)
            return;
        // The strip is rebuilt from scratch on every call, so each toggle's checked state always
        // follows `_historyView`. The file tab exists only while `_historyFile` is non-empty.
        _historyTabs.Children.Clear();
        _historyTabs.Children.Add(new TextBlock
        {
            Classes = { "pagetitle" },
            Text = Upper(T("ИСТОРИЯ")),
            Margin = new Avalonia.Thickness(0, 0, 14, 0),
        });
        var views = new List<(string View, string Name, string Tip)>
        {
            ("graph", "ГРАФ", "Граф коммитов всех веток."),
        };
        if (_historyFile.Length > 0)
            views.Add(("file", T("ФАЙЛ") + " " + System.IO.Path.GetFileName(_historyFile),
                Canon.Get("log_file").Tip()));
        views.Add(("tags", "ТЕГИ", Canon.Get("tags").Tip()));
        views.Add(("reflog", "REFLOG", Canon.Get("reflog").Tip()));
        foreach (var (view, name, tip) in views)
        {
            var chip = new ToggleButton
            {
                Classes = { "switch" },
                Content = T(name),
                IsChecked = _historyView == view,
                Margin = new Avalonia.Thickness(0, 0, 4, 0),
            };
            ToolTip.SetTip(chip, T(tip));
            AutomationProperties.SetAutomationId(chip, "history_" + view);
            // The click rebuilds the strip, this toggle included, and then reloads the history for
            // the new view.
            chip.Click += (_, _) =>
            {
                _historyView = view;
                MarkHistoryTabs();
                _ = UpdateHistory();
            };
            _historyTabs.Children.Add(chip);
        }
    }

    async Task UpdateHistory()
    {
        if (_commits is null)
            return;
        // Every call takes a new ticket, even one that returns early for lack of a root, so any
        // query still in flight from before is discarded when it finishes.
        var asked = ++_historyAsked;
        var root = ActiveRoot(true);
        // With no active repository the list is emptied and the note shown in place of commit
        // details.
        if (root is null)
        {
            _commits.ItemsSource = null;
            ShowCommitNote();
            return;
        }

        // The file view with an empty `_historyFile` falls through to the default: up to 400
        // commits, from all branches or only the current one depending on `_historyAll`.
        var log = _historyView switch
        {
            "file" when _historyFile.Length > 0 => await FileLog(root, _historyFile),
            "reflog" => await Reflog(root),
            "tags" => await TagLog(root),
            _ => await Git.Log(root, 400, _historyAll),
        };
        // _historyCommits is replaced only after the await finishes, and only by the newest query: an older,
        // slower one that finishes last is dropped. ShowCommits filters this cached list, so
        // typing in the finder does not rerun git.
        if (asked != _historyAsked)
            return;
        _historyCommits = log;
        ShowCommits();
    }

    static async Task<List<GitCommit>> FileLog(string root, string path)
    {
        // `--follow` keeps tracking the file across renames, capped at 200 commits. The format
        // lists the same seven fields in the same order that `ParseLog` reads by index.
        return ParseLog((await Git.Ask(root, [
            "log", "--follow", "-n", "200",
            "--format=%H%x1f%P%x1f%D%x1f%an%x1f%ae%x1f%at%x1f%s%x1e",
            "--", path,
        ])).Out);
    }

    /// <summary>The reflog: where every ref pointed and what moved it.</summary>
    static async Task<List<GitCommit>> Reflog(string root)
    {
        // Here the third field holds the reflog selector and its message instead of ref
        // decorations, and the time field is the committer time rather than the author time.
        return ParseLog((await Git.Ask(root, [
            "reflog", "-n", "200",
            "--format=%H%x1f%P%x1f%gd · %gs%x1f%an%x1f%ae%x1f%ct%x1f%s%x1e",
        ])).Out);
    }

    /// <summary>Tagged commits.</summary>
    static async Task<List<GitCommit>> TagLog(string root)
    {
        // `--no-walk` lists only the tagged commits themselves, without walking their ancestors,
        // ordered by date.
        return ParseLog((await Git.Ask(root, [
            "log", "--no-walk", "--tags", "--date-order",
            "--format=%H%x1f%P%x1f%D%x1f%an%x1f%ae%x1f%at%x1f%s%x1e",
        ])).Out);
    }

    internal static List<GitCommit> ParseLog(string text)
    {
        var result = new List<GitCommit>();
        // Records end with 0x1e and fields are separated by 0x1f, the separators requested in the
        // git format strings above.
        foreach (var rec in text.Split('\x1e'))
        {
            // Git puts newlines between records, so they are trimmed first. A record with fewer
            // than seven fields, such as the empty piece after the final 0x1e, is skipped.
            var part = rec.Trim('\n', '\r').Split('\x1f');
            if (part.Length < 7)
                continue;
            // An unparsable time leaves the epoch at 0, so that commit shows the Unix epoch in
            // local time rather than failing the whole list.
            long.TryParse(part[5], out var epoch);
            result.Add(new GitCommit
            {
                Hash = part[0],
                Parents = part[1].Split(' ', System.StringSplitOptions.RemoveEmptyEntries),
                Refs = part[2],
                Author = part[3],
                Mail = part[4],
                When = System.DateTimeOffset.FromUnixTimeSeconds(epoch).LocalDateTime,
                Subject = part[6],
            });
        }

        return result;
    }

    void ShowCommits()
    {
        if (_commits is null)
            return;
        // Subject and author match as case-insensitive substrings, while the hash matches only as
        // a prefix: "a1b" finds a commit whose hash starts with a1b.
        var rows = _historyCommits
            .Where(c => _historyFind.Length == 0
                        || c.Subject.Contains(_historyFind, System.StringComparison.OrdinalIgnoreCase)
                        || c.Author.Contains(_historyFind, System.StringComparison.OrdinalIgnoreCase)
                        || c.Hash.StartsWith(_historyFind, System.StringComparison.OrdinalIgnoreCase))
            .ToList();
        // The finder is a filter over the log; drawing a graph of half the history would lie.
        var lay = _historyView == "graph" && _historyFind.Length == 0
            ? GraphLayout.Lay(rows, _state?.Head ?? "") : null;
        // `lay` is indexed in parallel with `rows`. The widest lane count is shared by every row
        // and capped at 12 for display. It is 1 for an empty layout and 0 when there is no graph.
        var width = lay?.Select(r => r.Width).DefaultIfEmpty(1).Max() ?? 0;
        _commitRows = rows.Select((c, i) => new CommitRow
        {
            Commit = c,
            Graph = lay?[i],
            Width = System.Math.Min(width, 12),
        }).ToList();
        _commits.ItemsSource = _commitRows;
        // Keeps the previously selected commit if it is still listed, otherwise picks the first
        // one. An empty list shows the note instead.
        if ((_commitRows.FirstOrDefault(r => r.Commit.Hash == _commit)
             ?? _commitRows.FirstOrDefault()) is { } pick)
            _commits.SelectedItem = pick;
        else
            ShowCommitNote();
    }

    /// <summary>One commit row.</summary>
    Control CommitView(CommitRow row)
    {
        var c = row.Commit;
        // Without graph data the lane becomes an 8-pixel spacer, and the columns below switch from
        // 74 to 8 to match.
        Control lane = row.Graph is { } g
            ? new Border { ClipToBounds = true, Child = new GraphCell(g, row.Width) }
            : new Border { Width = 8 };

        var stamps = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        foreach (var (kind, refName) in Decorations(c.Refs))
            stamps.Children.Add(RefChip(kind, refName));
        var subject = Cell(c.Subject);
        // The subject is indented only when ref chips precede it.
        subject.Margin = new Avalonia.Thickness(stamps.Children.Count > 0 ? 5 : 0, 0, 0, 0);
        var message = new StackPanel { Orientation = Orientation.Horizontal };
        message.VerticalAlignment = VerticalAlignment.Center;
        message.Children.Add(stamps);
        message.Children.Add(subject);
        var msgCell = new FadeBox(message) { Margin = new Avalonia.Thickness(0, 0, 10, 0) };

        var grid = Cells(row.Graph is null ? "8,*,90,112,58" : "74,*,90,112,58",
            lane, msgCell,
            Cell(c.Author, null, true), Cell(When(c.When), null, true), Cell(c.Short, "CrumbInk"));
        grid.Margin = new Avalonia.Thickness(8, 0);
        grid.MinHeight = 28;
        ToolTip.SetTip(grid,
            c.Subject + "\n" + c.Author + " · " + c.When.ToString("dd.MM.yyyy HH:mm") + "\n" + c.Hash);
        return grid;
    }

    IEnumerable<(string Kind, string Name)> Decorations(string refs)
    {
        // In the reflog the decoration is where the ref pointed, not the commit's own refs.
        if (_historyView == "reflog")
        {
            if (refs.Length > 0)
                yield return ("reflog", refs);
            yield break;
        }

        // The decoration text from git's `%D` is split on ", ". For example "HEAD -> main, tag:
        // v1, origin/main" yields a head chip "HEAD → main", a tag chip "v1", and a remote chip
        // "origin/main" if origin is a configured remote.
        foreach (var item in refs.Split(", ", System.StringSplitOptions.RemoveEmptyEntries))
        {
            if (item.StartsWith("HEAD -> "))
                yield return ("head", "HEAD → " + item[8..]);
            else if (item == "HEAD")
                yield return ("head", "HEAD");
            else if (item.StartsWith("tag: "))
                yield return ("tag", item[5..]);
            else if (item.Contains('/') && !item.StartsWith("feature/") &&
                     !item.StartsWith("fix/") && IsRemoteRef(item))
                yield return ("remote", item);
            else
                yield return ("local", item);
        }
    }

    /// <summary>
    /// Whether a ref belongs to a configured remote rather than being a branch that merely has a
    /// slash in its name: `projection/main` versus `feature/long-prefix`.
    /// </summary>
    bool IsRemoteRef(string name) =>
        _remoteNames.Any(r => name.StartsWith(r + "/", System.StringComparison.Ordinal));

    static Border RefChip(string kind, string name)
    {
        // Any kind not listed here, local included, gets the branch icon and colour.
        var (color, icon) = kind switch
        {
            "head" => ("FillInk", "git-commit-vertical"),
            "tag" => ("AmberInk", "tag"),
            "remote" => ("GitRenamed", "cloud-download"),
            "reflog" => ("LogExplain", "history"),
            _ => ("Quasar", "git-branch"),
        };
        var text = Ui.Ink(new TextBlock { Text = name, FontSize = App.SizeOf("FontFine", 9.5), VerticalAlignment = VerticalAlignment.Center },
            TextBlock.ForegroundProperty, color);
        var chip = new Border { CornerRadius = new Avalonia.CornerRadius(5), BorderThickness = new Avalonia.Thickness(1), Padding = new Avalonia.Thickness(5, 0), Height = 19, VerticalAlignment = VerticalAlignment.Center };
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        content.Children.Add(Sign(icon, color));
        content.Children.Add(text);
        chip.Child = content;
        // The head chip uses a fill resource for both background and border. Other kinds derive a
        // border at 22.5% opacity and a background at 10% opacity from their ink colour, and get
        // neither when that ink is not a solid colour brush.
        if (kind == "head")
            Ui.Ink(Ui.Ink(chip, Border.BackgroundProperty, "FillRun"), Border.BorderBrushProperty, "FillRun");
        else
        {
            var ink = (App.Ink(color) as ISolidColorBrush)?.Color;
            chip.BorderBrush = ink is { } ic ? new SolidColorBrush(ic, 0.225) : null;
            chip.Background = ink is { } ib ? new SolidColorBrush(ib, 0.1) : null;
        }

        return chip;
    }
}
