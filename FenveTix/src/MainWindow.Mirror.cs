/*
 * Shows the active project's mirror profile, runs the mirror plan, apply and verify commands, and
 * draws the resulting plan as count tiles and a row list. It also holds the startup sequence, the
 * loading and switching of registry projects, and the layer bar with its checks on whether the
 * chosen layer can take Git commands. Hub answers are read as JSON objects; missing keys fall back
 * to empty strings, "0" or "—" rather than failing. The fields _project, _plan and _settings.Layer
 * are shared: LoadProjects and SelectProject set the project, a plan run fills _plan, and ShowPlan
 * and ShowProject redraw from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using FenveTix.Core;

namespace FenveTix;

public partial class MainWindow : Window
{
    private async Task UpdateMirror()
    {
        // Nothing is cleared when the box or the project is missing, so the old profile view
        // stays.
        if (_profileBox == null || _project == null) return;
        var answer = await Hub.Ask("profile", _project.Id);
        // The clear happens only after the await, so the previous profile stays visible until the
        // answer arrives.
        _profileBox.Children.Clear();
        var profile = answer.Json?["profile"] as JsonObject;
        if (profile == null)
        {
            // The hub's own error text is preferred; the generic note appears only when that error
            // is empty.
            _profileBox.Children.Add(Text(answer.Error.Length > 0 ? answer.Error : "Профиль не прочитан.", "note"));
            return;
        }
        _profileBox.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Children =
            {
                new TextBlock { Text = profile["id"]?.ToString() ?? "", FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center },
                Pill(Lang.F("сравнение: {0}", profile["compare_mode"]?.ToString() ?? ""), "info"),
                Pill((profile["mirror"]?.GetValue<bool>() ?? false) ? "точное зеркало: лишнее удаляется" : "только добавляет", ""),
            },
        });
        var wrap = new WrapPanel();
        // Each list is capped (18 includes, 10 directories, 12 excludes) so the wrap panel stays
        // bounded.
        foreach (var g in ((profile["include_globs"] as JsonArray) ?? []).Take(18)) AddRule(wrap, g!.ToString(), true);
        // The "/" suffix is added before Distinct, so a directory named in both hide_dirs and
        // forbidden_dirs appears once, e.g. "build" in both lists gives a single "build/" chip.
        foreach (var d in ((profile["hide_dirs"] as JsonArray) ?? []).Concat((profile["forbidden_dirs"] as JsonArray) ?? []).Select(x => x + "/").Distinct().Take(10)) AddRule(wrap, d, false);
        foreach (var x in ((profile["exclude_globs"] as JsonArray) ?? []).Take(12)) AddRule(wrap, x!.ToString(), false);
        _profileBox.Children.Add(wrap);
        _profileBox.Children.Add(Text(Lang.F("ИСХОДНИК: {0}\nGIT-КОПИЯ: {1}", _project.Source, _project.Mirror), "caption"));
    }

    private void MirrorRun(string action)
    {
        if (_project == null) return;
        var cmd = new List<string> { "mirror", action, _project.Id };
        // Only an unchecked box gives "--apply"; a checked or indeterminate box, or a missing
        // checkbox (null), gives "--dry-run".
        if (action == "apply") cmd.Add(_dryRun?.IsChecked == false ? "--apply" : "--dry-run");
        var note = action switch
        {
            "plan" => "Строит план ИСХОДНИК → GIT-КОПИЯ по профилю. Ничего не пишет.",
            "apply" => _dryRun?.IsChecked == false
                ? "Пишет план в GIT-КОПИЮ: копирует, обновляет, убирает лишнее. ИСХОДНИК не меняется."
                : "Сухой прогон: показывает, что записал бы, и ничего не пишет.",
            _ => "Сверяет ИСХОДНИК и GIT-КОПИЮ по хэшам BLAKE3.",
        };
        RunSteps([HubStep("mirror " + action, cmd, note, (code, json) =>
        {
            JsonObject? o = null;
            // Output that does not parse leaves o null, so every lookup below yields null and
            // nothing is appended.
            try { o = JsonNode.Parse(json) as JsonObject; } catch { }
            var result = o?["result"] as JsonObject;
            var summary = result?["summary"] as JsonObject;
            if (summary != null) AppendLines([Summary(action, summary)]);
            var report = o?["report"]?.ToString();
            if (report is { Length: > 0 }) AppendLines(["[GUI] " + Lang.F("отчёт: {0}", Paths.Short(report))]);
            var error = o?["error"]?.ToString();
            if (error is { Length: > 0 }) AppendLines(["[ERR] " + error]);
            // Only a plan run that returned a result replaces _plan; verify and apply results are
            // only summarised as text.
            if (action == "plan" && result != null) { _plan = result; ShowPlan(); }
            // The plan is dropped and the view refreshed only after a real apply that exited with
            // code 0; a dry run or a failed apply keeps the current plan on screen. The command
            // sent tells which it was, not the box, which may have been toggled since.
            if (action == "apply" && cmd.Contains("--apply") && code == 0)
            {
                _plan = null; ShowPlan();
                RefreshSoon(400);
            }
        })]);
    }

    /// <summary>
    /// Verify summaries count same/changed/missing/extra/errors; plan and apply summaries count
    /// copy/touch/delete/same plus the skipped and gitignore-hidden figures. A missing key prints
    /// as "0".
    /// </summary>
    private static string Summary(string action, JsonObject s)
    {
        string N(string key) => s[key]?.ToString() ?? "0";
        return action == "verify"
            ? Lang.F("совпадает {0} · изменено {1} · нет в копии {2} · лишних {3} · ошибок {4}",
                N("same"), N("changed"), N("missing"), N("extra"), N("errors"))
            : Lang.F("скопировать {0} · обновить {1} · удалить {2} · без изменений {3} · вне профиля {4} · спрятано .gitignore {5}",
                N("copy"), N("touch"), N("delete"), N("same"), Skipped(s), Hidden(s));
    }

    private static string Hidden(JsonObject? s)
    {
        // "—" marks that the summary carried no source_scan at all, as distinct from a scan that
        // reported zero.
        if (s?["source_scan"] is not JsonObject scan) return "—";
        return scan["skipped_by_gitignore"]?.ToString() ?? "0";
    }

    private static string Skipped(JsonObject? s)
    {
        var scan = s?["source_scan"] as JsonObject;
        if (scan == null) return "—";
        // A value that is missing or not an integer counts as 0, e.g. include 3, exclude "x", size
        // 1 gives "4".
        int n(string key) => int.TryParse(scan[key]?.ToString(), out var v) ? v : 0;
        return (n("skipped_by_include") + n("skipped_by_exclude") + n("skipped_by_size")).ToString();
    }

    private void ShowPlan()
    {
        if (_planTiles == null || _planList == null) return;
        _planTiles.Children.Clear();
        var summary = _plan?["summary"] as JsonObject;
        var column = 0;
        // The "skipped" tile has no key of its own in the summary; it is filled from Skipped,
        // while the other tiles read their key directly or show "—" when no plan is loaded.
        foreach (var (key, title, ink) in new[] { ("copy", "НОВЫХ", "GitStaged"), ("touch", "ОБНОВИТЬ", "GitModified"), ("delete", "УДАЛИТЬ ЛИШНИХ", "BurnInk"), ("same", "БЕЗ ИЗМЕНЕНИЙ", "TextMain"), ("skipped", "ВНЕ ПРОФИЛЯ", "CrumbInk") })
        {
            var card = new Border { Classes = { "pane" }, Padding = new Thickness(12, 8),
                Child = new StackPanel { Children =
                {
                    Ui.Ink(new TextBlock { Classes = { "bignum" }, Text = key == "skipped" ? Skipped(summary) : summary?[key]?.ToString() ?? "—" },
                        TextBlock.ForegroundProperty, ink),
                    Text(title, "colhead"),
                } } };
            Grid.SetColumn(card, column);
            // Cards go to columns 0, 2, 4, 6 and 8, leaving the odd columns between them empty.
            column += 2;
            _planTiles.Children.Add(card);
        }
        var rows = new List<PlanRow>();
        // The cap of 3000 applies before "same" items are dropped, so fewer rows can appear even
        // when more than 3000 items need work.
        if (_plan?["items"] is JsonArray items)
            foreach (var item in items.OfType<JsonObject>().Take(3000))
            {
                var action = item["action"]?.ToString() ?? "";
                if (action == "same") continue;
                rows.Add(new PlanRow(action, item["rel_path"]?.ToString() ?? item["path"]?.ToString() ?? "", item["reason"]?.ToString() ?? ""));
            }
        // When there are no rows, a single placeholder with an empty action is shown. Its text
        // depends on whether a plan exists, and PlanView renders it as a plain note.
        _planList.ItemsSource = rows.Count > 0 ? rows : new List<PlanRow> { new("", _plan == null
            ? Lang.T("Нажмите «план» (F2): здесь будет, что зеркало скопирует, обновит и удалит.")
            : Lang.T("Копия совпадает с проектом: делать нечего."), "") };
    }

    private Control PlanView(PlanRow row)
    {
        if (row.Action.Length == 0) return new TextBlock { Classes = { "note" }, Text = row.Path, Margin = new Thickness(10, 8) };
        // "touch" and "update" share one label; any other action is shown upper-cased with no
        // colour modifier.
        var (label, mod) = row.Action switch
        {
            "copy" => ("НОВЫЙ", "ok"),
            "touch" or "update" => ("ОБНОВИТЬ", "mod"),
            "delete" => ("УДАЛИТЬ", "bad"),
            _ => (row.Action.ToUpperInvariant(), ""),
        };
        // The column spec has three entries to match the three cells: label pill, path and reason.
        var line = Cells("110,*,220", Pill(label, mod), Cell(row.Path), Cell(row.Why, crumb: true));
        line.MinHeight = 26;
        return line;
    }

    private void WireProject()
    {
        // The folder opens only when the layer path is non-empty; the editor button passes the
        // path through even when it is empty.
        OpenFolderButton.Click += (_, _) => { if (LayerFolder() is { Length: > 0 } f) OpenFolder(f); };
        OpenCodeButton.Click += (_, _) => OpenInCode(LayerFolder());
        OpenTerminalButton.Click += (_, _) => OpenTerminal("git status --short --branch");
    }

    /// <summary>
    /// Each step depends on the one before it, so startup stops at the first failure. Without the
    /// hub there is no canon, and without the canon no projects or sections are built.
    /// </summary>
    private async Task StartUp()
    {
        if (!Hub.Ready)
        {
            ShowNote(Hub.Trouble);
            SetStatus("Консольная команда программы недоступна.");
            return;
        }
        SetStatus("Читаю канон Git и реестр проектов…");
        var canonError = await Canon.Load();
        if (canonError.Length > 0)
        {
            ShowNote(Lang.F("Консольная команда не отдала канон Git: {0}", canonError));
            SetStatus("Канон Git не прочитан.");
            return;
        }
        await LoadProjects();
        BuildSections();
        BuildSide();
        ShowProject();
        ShowSection();
        await RefreshState();
        SetStatus("Готово.");
        LoadTools();
        // quiet keeps the startup "Готово." status from being replaced by the root check. The
        // initial status command runs only when the layer is a usable repository and no shot
        // folder was given.
        if (ActiveRoot(quiet: true) != null && Program.ShotFolder.Length == 0)
            RunCanon("status", null);
    }

    private void ShowNote(string text)
    {
        PageNote.Text = Lang.T(text);
        PageNote.IsVisible = true;
    }

    private async Task LoadProjects()
    {
        var answer = await Hub.Ask("projects", "list");
        // The list is rebuilt from scratch on each load, so projects removed from the registry
        // disappear.
        _projects.Clear();
        if (answer.Json?["projects"] is JsonArray list)
            foreach (var p in list.OfType<JsonObject>())
            {
                var item = new ProjectItem
                {
                    Id = p["id"]?.ToString() ?? "", Title = p["title"]?.ToString() ?? "",
                    Source = p["source_path"]?.ToString() ?? "", Mirror = p["projection_path"]?.ToString() ?? "",
                    Docs = p["docs_path"]?.ToString() ?? "", Profile = p["profile"]?.ToString() ?? "",
                    Branch = p["default_branch"]?.ToString() ?? "main",
                };
                // Each layer maps to (exists, repo kind, parent), with "none" as the default kind;
                // entries that are not objects are skipped.
                if (p["layers"] is JsonObject layers)
                    foreach (var (name, node) in layers)
                        if (node is JsonObject l)
                            item.Layers[name] = (l["exists"]?.GetValue<bool>() ?? false, l["repo"]?.ToString() ?? "none", l["parent"]?.ToString() ?? "");
                _projects.Add(item);
            }
        var active = answer.Json?["active_project_id"]?.ToString() ?? "";
        _registryFile = answer.Json?["config"]?.ToString() ?? "";
        // A project already selected keeps its place if its id is still in the registry; otherwise
        // the registry's active id is used, then the first project, and an empty registry gives
        // null.
        _project = _projects.FirstOrDefault(p => p.Id == (_project?.Id ?? active))
                   ?? _projects.FirstOrDefault(p => p.Id == active)
                   ?? _projects.FirstOrDefault();
        var loadError = answer.Json?["load_error"]?.ToString();
        if (loadError is { Length: > 0 }) AppendLines(["[GUI] " + loadError]);
        // load_error and a missing answer are reported separately, so a readable registry with a
        // load problem still fills the list.
        if (!answer.Said) AppendLines(["[ERR] " + Lang.F("реестр проектов не прочитан: {0}", answer.Error)]);
    }

    private async Task SelectProject(ProjectItem project)
    {
        // Switching while a command runs would change the project under that command, so the
        // request is refused rather than queued.
        if (_runner.Running)
        {
            SetStatus("Идёт команда: проект сменится, когда она закончится.");
            return;
        }
        // Selection, marks and the commit belong to the previous project and are reset before
        // anything is redrawn.
        _project = project;
        _selected = "";
        _marked.Clear();
        _commit = null;
        await Hub.Ask("projects", "active", project.Id);
        ShowProject();
        ShowSection();
        await RefreshState();
    }

    /// <summary>
    /// Any value other than "mirror" or "docs", including "source", maps to the source label.
    /// </summary>
    private static string LayerName(string layer) => layer switch
    {
        "mirror" => "GIT-КОПИЯ", "docs" => "DOCS", _ => "ИСХОДНИК",
    };

    private string LayerWord() => Lang.T(LayerName(_settings.Layer)) + (_project == null ? "" : " · " + _project.Name);

    private string LayerFolder() => _project?.Folder(_settings.Layer) ?? "";

    private string? ActiveRoot(bool quiet = false)
    {
        // Checks run in order: no project, then a missing folder, a plain folder, and a folder
        // nested in another repository. Any other repo kind passes and returns the layer folder.
        var bad = _project == null ? "Проект не выбран: ПРОЕКТЫ → реестр."
            : _repoKind == "missing" ? Lang.F("Папки слоя нет: {0}. Укажите её в ПРОЕКТЫ → ЗАПИСЬ.", LayerFolder())
            : _repoKind == "none" ? "Слой ещё не репозиторий: ОБСЛУЖИВАНИЕ → git init, или учебная лаборатория в ПРОЕКТАХ."
            : _repoKind == "parent" ? Lang.F("Папка слоя лежит внутри другого репозитория ({0}): команды пошли бы туда. Сделайте git init в ОБСЛУЖИВАНИИ.", _repoTop)
            : null;
        if (bad != null)
        {
            if (!quiet) SetStatus(bad);
            return null;
        }
        return LayerFolder();
    }

    private void ShowProject()
    {
        ShowSide(false);
        LayerRow.Children.Clear();
        foreach (var layer in new[] { "source", "mirror", "docs" })
        {
            // The MIRROR arrow is drawn just before the mirror chip and a separator just before
            // the docs chip, giving source → mirror | docs.
            if (layer == "mirror")
                LayerRow.Children.Add(new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 3, Margin = new Thickness(4, 0), VerticalAlignment = VerticalAlignment.Center,
                    Children = { new TextBlock { Classes = { "arrowword" }, Text = "MIRROR" }, Sign("arrow-right", "CrumbInk") },
                });
            if (layer == "docs") LayerRow.Children.Add(VSep(20));
            LayerRow.Children.Add(LayerChip(layer));
        }
        LayerPath.Text = LayerFolder();
        ToolTip.SetTip(LayerPath, LayerFolder());
    }
}
