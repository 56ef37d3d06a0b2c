/*
 * Builds the Branches tab: a left list of grouped rows for local branches, remote branches, tags
 * and stashes; a right card of actions for the chosen row; and a banner for an unfinished merge or
 * cherry-pick. UpdateBranches queries Git for the active root, turns the results into BranchRow
 * items with group header rows between them, and restores a selection. BranchView draws each row.
 * ShowBranchCard rebuilds the card from scratch, and its buttons come from OpCanon with their
 * parameters supplied by lambdas. The methods share _refs, _branchRows, _branchPick and the
 * repository snapshot in _state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using FenveTix.Core;
using Path = Avalonia.Controls.Shapes.Path;

namespace FenveTix;

/// <summary>
/// Вкладка "Ветки": левый лист + правая карточка выбранной строки.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Reloads everything from Git on each call, running the three queries one after another, and
    /// keeps the refs in _refs. Groups are appended in a fixed order: local, remote, tags, stashes.
    /// </summary>
    private async Task UpdateBranches()
    {
        if (_branchList is null) return;
        var root = ActiveRoot(true);
        // With no active repository the list is emptied, but the underway banner is still
        // refreshed from _state.
        if (root is null)
        {
            _branchList.ItemsSource = null;
            ShowUnderway();
            return;
        }
        _refs = await Git.Refs(root);
        var merged = await Git.Merged(root);
        var stashes = await Git.Stashes(root);
        // An empty name when there is no state means no local row is marked Current.
        var current = _state?.Branch ?? "";
        var rows = new List<BranchRow>();
        void Group(string title) => rows.Add(new BranchRow { Head = Lang.T(title) });
        var local = _refs.Where(r => r.Kind == "local").ToList();
        Group("ЛОКАЛЬНЫЕ");
        // Sorting on the boolean descending puts the current branch first, then the rest by name.
        // With current "main" and locals dev, main and alpha, the order is main, alpha, dev.
        foreach (var r in local.OrderByDescending(r => r.Name == current).ThenBy(r => r.Name))
        {
            // The current branch is never flagged as merged, even when its name is in the merged
            // set.
            var row = new BranchRow { Kind = "local", Name = r.Name, Ref = r, Current = r.Name == current,
                Ahead = r.Ahead, Behind = r.Behind, Merged = merged.Contains(r.Name) && r.Name != current };
            // The second line shows the upstream, or a note that there is none; a track value of
            // "[gone]" adds a server-deleted remark.
            row.Line = r.Upstream.Length > 0
                ? "→ " + r.Upstream + (r.Track == "[gone]" ? " " + Lang.T("(удалена на сервере)") : "")
                : Lang.T("без пары на сервере");
            if (row.Merged)
            {
                row.Note = "слита в текущую";
                row.NoteKind = "ok";
            }
            rows.Add(row);
        }
        // Only this header and the ones below are skipped when their group is empty; the local
        // header is always added.
        var remote = _refs.Where(r => r.Kind == "remote").ToList();
        if (remote.Count > 0)
        {
            Group("НА СЕРВЕРЕ");
            foreach (var r in remote.OrderBy(r => r.Name))
                rows.Add(new BranchRow { Kind = "remote", Name = r.Name, Ref = r, Line = When(r.When) });
        }
        var tags = _refs.Where(r => r.Kind == "tag").ToList();
        if (tags.Count > 0)
        {
            Group("ТЕГИ");
            // Only the first 60 tags are listed, in the order Git.Refs returned them, with no
            // sorting here.
            foreach (var r in tags.Take(60))
                rows.Add(new BranchRow { Kind = "tag", Name = r.Name, Ref = r, Line = r.Hash });
        }
        if (stashes.Count > 0)
        {
            Group("ОТЛОЖЕНО (STASH)");
            foreach (var (name, subject, when) in stashes)
                rows.Add(new BranchRow { Kind = "stash", Name = name, Line = subject + " · " + When(when) });
        }
        _branchRows = rows;
        _branchList.ItemsSource = rows;
        // Selection prefers the row kept in _branchPick ("kind:name"), then the current branch, then the
        // first non-header row. Group header rows have a non-empty Head, so they are never picked
        // as the fallback.
        var pick = rows.FirstOrDefault(r => r.Kind + ":" + r.Name == _branchPick) ?? rows.FirstOrDefault(r => r.Current)
                   ?? rows.FirstOrDefault(r => r.Head.Length == 0);
        if (pick is not null) _branchList.SelectedItem = pick;
        else ShowBranchCard(null);
        ShowUnderway();
    }

    /// <summary>Строка листа веток: заголовок группы или ветка со знаком, именем, второй строкой и пилюлями.</summary>
    private Control BranchView(BranchRow row)
    {
        // A non-empty Head marks a group header row; its other fields are left at their defaults.
        if (row.Head.Length > 0)
        {
            var head = new TextBlock { Text = row.Head };             // groupheader - крошечная заглавка без строки-разделителя
            head.Classes.Add("grouphead");
            head.Margin = new Thickness(10, 9, 8, 3);
            return head;
        }
        // Local rows get the branch icon, tinted GitStaged only when the branch is current.
        var (icon, ink) = row.Kind switch
        {
            "remote" => ("cloud-download", "GitRenamed"),
            "tag" => ("tag", "AmberInk"),
            "stash" => ("archive", "LogExplain"),
            _ => ("git-branch", row.Current ? "GitStaged" : "CrumbInk"),
        };
        var name = Cell(row.Name, row.Current ? "GitStaged" : null, false, row.Current);
        var pills = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        // The ahead and behind pills appear only for positive counts, so a branch in sync shows
        // neither.
        if (row.Ahead > 0) pills.Children.Add(Cell("↑" + row.Ahead, "GitStaged", false));
        if (row.Behind > 0) pills.Children.Add(Cell("↓" + row.Behind, "GitNew", false));
        if (row.Note.Length > 0) pills.Children.Add(Pill(row.Note, row.NoteKind));
        if (row.Current) pills.Children.Add(Pill("текущая", "ok"));
        // Columns: a fixed 22px icon, the name at its natural width, the second line filling the
        // remaining space, and the pills on the right.
        var g = Cells("22,Auto,*,Auto", Sign(icon, ink), name, Cell("  " + row.Line, null, true), pills);
        g.MinHeight = 28;                                           // строка ветки: 28px, без рамок-карточек
        g.Margin = new Thickness(10, 0, 8, 0);
        return g;
    }

    /// <summary>
    /// Правая карточка выбранной строки: сравнение с парой на сервере и кнопки действий.
    /// </summary>
    private void ShowBranchCard(BranchRow row)
    {
        // Clearing first keeps repeated selections from stacking blocks.
        if (_branchCard is null) return;
        _branchCard.Children.Clear();
        if (row is null)
        {
            _branchCard.Children.Add(Note("Выберите ветку слева."));
            return;
        }
        var current = _state?.Branch ?? "";
        var inner = new StackPanel { Spacing = 8 };
        var name = row.Name;
        if (row.Kind == "local")
        {
            // Ref can be null, and only a non-empty upstream gives the comparison view.
            if (row.Ref?.Upstream is { Length: > 0 })
            {
                inner.Children.Add(Text(Lang.F("{0} против {1}", name, row.Ref.Upstream), "caption"));
                inner.Children.Add(Bar(row.Ahead, row.Behind));
                // The message is chosen from the counts. Ahead 2, behind 0 means push without a
                // merge; ahead 0, behind 3 means pull; ahead 2, behind 3 means the branches
                // diverged and a merge is needed.
                inner.Children.Add(Text(row.Ahead + row.Behind == 0 ? "Совпадает с парой на сервере."
                    : row.Behind == 0 ? Lang.F("Коммитов только у вас: {0}. Можно отправлять без слияния.", row.Ahead)
                    : row.Ahead == 0 ? Lang.F("На сервере новых: {0}. Заберите их: pull.", row.Behind)
                    : Lang.F("Ветки разошлись: у вас {0}, на сервере {1}. Нужно слияние.", row.Ahead, row.Behind), "note"));
            }
            else
                inner.Children.Add(Text("У ветки нет пары на сервере: push -u отправит её и свяжет с парой.", "note"));
            var actions = new WrapPanel();
            // One dictionary instance is shared by the four buttons below, and each of their
            // lambdas returns it.
            var values = new Dictionary<string, object?> { ["branch"] = name };
            void Act(Control b)
            {
                b.Margin = new Thickness(0, 0, 6, 6);
                actions.Children.Add(b);
            }
            // Switch, merge, compare and delete are offered only for branches other than the
            // current one; push -u is offered for every local branch.
            if (!row.Current)
            {
                Act(OpCanon("switch", "перейти", () => values));
                Act(OpCanon("merge", Lang.F("влить в {0}", current), () => values));
                Act(OpCanon("compare", "сравнить с текущей", () => values));
                Act(OpCanon("branch_delete", "удалить", () => values, null, "burn"));
            }
            // The remote is read once, when the card is built, and captured by the push lambda.
            var remote = Upstream().Remote;
            Act(OpCanon("push_upstream", "push -u", () => new Dictionary<string, object?> { ["remote"] = remote, ["branch"] = name }));
            inner.Children.Add(actions);
            _branchCard.Children.Add(Block(Lang.T("ВЕТКА") + " " + name, row.Current ? "GitStaged" : "Quasar", inner,
                row.Current ? Pill("текущая", "ok") : null));
        }
        else if (row.Kind == "remote")
        {
            inner.Children.Add(Text(Lang.F("Ветка на сервере, последний коммит: {0}", row.Ref?.Subject ?? ""), "note"));
            var actions = new WrapPanel();
            var values = new Dictionary<string, object?> { ["branch"] = name };
            // Remote rows get only compare and merge; working in the branch goes through the
            // create-and-switch flow the note describes.
            foreach (var b in new Control[]
            {
                OpCanon("compare", "сравнить с текущей", () => values),
                OpCanon("merge", "влить в текущую", () => values),
            })
            {
                b.Margin = new Thickness(0, 0, 6, 6);
                actions.Children.Add(b);
            }
            inner.Children.Add(actions);
            inner.Children.Add(Text("Чтобы работать в ней: впишите внизу её имя без remote (feature/x) и нажмите «создать и перейти» - Git свяжет её с этой.", "note"));
            _branchCard.Children.Add(Block(Lang.T("НА СЕРВЕРЕ") + " " + name, "GitRenamed", inner));
        }
        else if (row.Kind == "tag")
        {
            inner.Children.Add(Text(row.Ref?.Subject ?? "", "note"));
            _branchCard.Children.Add(Block(Lang.T("ТЕГ") + " " + name, "AmberInk", inner));
        }
        else
        {
            inner.Children.Add(Text(row.Line, "note"));
            inner.Children.Add(Text("«Ящик» для правок, которые мешают перейти на другую ветку. Достать - последнее отложенное возвращается в рабочую папку.", "note"));
            inner.Children.Add(OpCanon("stash_pop", "достать последнее", () => null));
            _branchCard.Children.Add(Block(Lang.T("ОТЛОЖЕНО") + " " + name, "LogExplain", inner));
        }
        // прерывание слияния и переноса коммита, rebase -i - отдельным блоком с подписью
        var undo = new WrapPanel();
        // This block is appended for every selected row, after the kind-specific block. The rebase
        // range is fixed at HEAD~3.
        foreach (var b in new Control[]
        {
            OpCanon("merge_abort", "git merge --abort", () => null),
            OpCanon("cherry_pick_abort", "git cherry-pick --abort", () => null),
            OpCanon("rebase", "rebase -i", () => new Dictionary<string, object?> { ["range"] = "HEAD~3" }),
        })
        {
            b.Margin = new Thickness(0, 0, 6, 6);
            undo.Children.Add(b);
        }
        var stuck = new StackPanel { Spacing = 6 };
        stuck.Children.Add(Text("Слияние или перенос коммита остановились на конфликте - прервать и вернуть как было. rebase -i - переписать цепочку своих коммитов (только неотправленных).", "note"));
        stuck.Children.Add(undo);
        _branchCard.Children.Add(Block("ЕСЛИ ЗАСТРЯЛИ", "BurnInk", stuck));
        // ApplyBusy runs last, once all of the card's buttons exist.
        ApplyBusy();
    }

    /// <summary>Полоска ahead/behind: доля своих коммитов и доля коммитов сервера.</summary>
    private static Control Bar(int ahead, int behind)
    {
        // Column weights are ahead*, behind* and a third filler column. Ahead 3, behind 1 gives
        // "3*,1*,0*", a 75/25 split. Both counts at zero give "0*,0*,1*", so only the grey filler
        // shows. Negative counts are clamped to 0.
        var g = new Grid { Height = 6, ColumnDefinitions = new ColumnDefinitions($"{Math.Max(ahead, 0)}*,{Math.Max(behind, 0)}*,{(ahead + behind == 0 ? 1 : 0)}*") };
        var a = new Border { CornerRadius = new CornerRadius(3, 0, 0, 3) }.Ink(Border.BackgroundProperty, "GitStaged");
        var b = new Border { CornerRadius = new CornerRadius(0, 3, 3, 0) }.Ink(Border.BackgroundProperty, "GitNew");
        var c = new Border { CornerRadius = new CornerRadius(3) }.Ink(Border.BackgroundProperty, "SwitchBg");
        // Border a stays in column 0 by default.
        Grid.SetColumn(b, 1);
        Grid.SetColumn(c, 2);
        g.Children.Add(a);
        g.Children.Add(b);
        g.Children.Add(c);
        ToolTip.SetTip(g, Lang.F("только здесь: {0} · только там: {1}", ahead, behind));
        return g;
    }

    /// <summary>Баннер незавершённого слияния или переноса коммита с кнопкой прерывания.</summary>
    private void ShowUnderway()
    {
        if (_underway is null) return;
        var underway = _state?.Underway ?? "";
        // The banner shows only while _state reports an operation underway.
        _underway.IsVisible = underway.Length > 0;
        if (underway.Length == 0) return;
        // An abort button exists only for merge and cherry-pick; any other value shows the text
        // without one.
        var abort = underway switch { "merge" => "merge_abort", "cherry-pick" => "cherry_pick_abort", _ => "" };
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(10, 7) };
        g.Children.Add(Sign("git-merge-conflict", "BurnInk"));
        var text = Text(Lang.F("Идёт {0}: конфликтов {1}. Поправьте файлы с буквой U, положите в индекс (F5) и сделайте коммит - или прервите.", underway, _state?.ConflictCount ?? 0), "note");
        text.Margin = new Thickness(10, 0);
        Grid.SetColumn(text, 1);
        g.Children.Add(text);
        if (abort.Length > 0)
        {
            var stop = OpCanon(abort, "прервать", () => null, null, "burn");
            Grid.SetColumn(stop, 2);
            g.Children.Add(stop);
        }
        // The child is replaced on every call, so the conflict count stays current.
        _underway.Child = g;
        _underway.CornerRadius = new CornerRadius(8);
        _underway.BorderThickness = new Thickness(1);
        _underway.Ink(Border.BorderBrushProperty, "WarnBorder").Ink(Border.BackgroundProperty, "WarnBg");
    }

    /// <summary>
    /// The order of checks matters. Escape first closes an open sheet, and only then a slid-out
    /// side panel. While a sheet is open, every other key is ignored.
    /// </summary>
    private void OnKey(object? sender, KeyEventArgs e)
    {
        // Esc закрывает открытый шит или выдвинутую боковую панель
        if (e.Key == Key.Escape && _sheet.Length > 0) { ToggleSheet(_sheet); e.Handled = true; return; }
        if (e.Key == Key.Escape && _sideOver) { OpenSide(false); e.Handled = true; return; }
        if (_sheet.Length > 0) return;
        // Ctrl+Enter runs _ctrlEnter even while the runner is busy. Plain shortcuts from _keys
        // need no modifiers, an idle runner and no pending question.
        if (e.Key == Key.Enter && e.KeyModifiers.HasFlag(KeyModifiers.Control) && _ctrlEnter is { } enter)
        {
            enter.Invoke();
            e.Handled = true;
        }
        else if (e.KeyModifiers == KeyModifiers.None && _keys.TryGetValue(e.Key, out var act) && !_runner.Running && !_asking)
        {
            act.Invoke();
            e.Handled = true;
        }
    }

    /// <summary>Подпись с переводом и классами стиля.</summary>
    private static TextBlock Text(string text, params string[] classes)
    {
        // The text goes through Lang.T, so callers pass the untranslated source string.
        var t = new TextBlock { Text = Lang.T(text), VerticalAlignment = VerticalAlignment.Center };
        foreach (var c in classes) t.Classes.Add(c);
        return t;
    }

    /// <summary>Линейный знак из набора иконок, при заданной кисти - окрашенный ею.</summary>
    private static Path Sign(string icon, string? ink = null)
    {
        var p = Icons.Sign(icon);
        // With no ink the icon keeps its default stroke.
        return ink is null ? p : p.Ink(Shape.StrokeProperty, ink);
    }

    /// <summary>
    /// The fill colour comes from Canon.RiskInk for the given risk level.
    /// </summary>
    private static Ellipse RiskDot(string risk) =>
        new Ellipse { Classes = { "risk" } }.Ink(Shape.FillProperty, Canon.RiskInk(risk));
}
