/*
 * Builds the window's service page and keeps it current. BuildService lays out four blocks
 * (checks, backup bundle, repository health, git settings) above two lists, one of secret-scan
 * findings and one of report files, and registers the page's toolbar ops and the F2 key. Check
 * runs a hub step whose callback writes log lines and, for the safety check, stores the result in
 * _safety before ShowChecks and ShowFindings read it. ShowReports lists the newest report files,
 * and UpdateService calls all three Show methods. ToggleSheet swaps between a sheet and the zones,
 * and FillSheet rebuilds the sheet body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using FenveTix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace FenveTix;

public partial class MainWindow
{
    private Control BuildService()
    {
        // Three rows: the title, the block grid, and the tail holding both lists, which takes the
        // remaining height.
        var page = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };

        var pageTitle = new TextBlock { Text = Upper(Lang.T("ОБСЛУЖИВАНИЕ")), Margin = new Thickness(0, 0, 0, 10) };
        pageTitle.Classes.Add("pagetitle");
        page.Children.Add(pageTitle);

        // A 2×2 layout with 10-pixel spacer tracks, so the blocks sit in cells (0,0), (0,2), (2,0)
        // and (2,2).
        var blocks = new Grid { Margin = new Thickness(0, 0, 0, 10),
            ColumnDefinitions = new ColumnDefinitions("*,10,*"), RowDefinitions = new RowDefinitions("Auto,10,Auto") };

        // Kept in a field because ShowChecks clears and refills it after every safety check.
        _checks = new StackPanel { Spacing = 4 };
        blocks.Children.Add(Block("ПРОВЕРКИ", "GitRenamed", _checks));

        var reserve = new StackPanel { Spacing = 8, Children =
        {
            Text("Вся история ветки и теги одним файлом - на флешку или в облако, без сервера. " +
                "Поднимается командой git clone ‹файл›.", "note"),
            OpCanon("bundle", "git bundle create", BundleValues),
        }};
        var reserveBlock = Block("РЕЗЕРВ", "LogExplain", reserve);
        Grid.SetColumn(reserveBlock, 2);
        blocks.Children.Add(reserveBlock);

        var health = new WrapPanel();
        foreach (Control b in new Control[]
        {
            OpCanon("fsck", "git fsck --full", () => null),
            OpCanon("gc", "git gc", () => null),
            OpCanon("clean_preview", "что лишнее (clean -nd)", () => null),
        })
        {
            // A right and bottom margin of 6 leaves gaps between buttons once the WrapPanel wraps
            // them.
            b.Margin = new Thickness(0, 0, 6, 6);
            health.Children.Add(b);
        }
        var healthBlock = Block("ЗДОРОВЬЕ РЕПОЗИТОРИЯ", "GitStaged", health);
        Grid.SetRow(healthBlock, 2);
        blocks.Children.Add(healthBlock);

        var cfg = new WrapPanel();
        foreach (Control b in new Control[]
        {
            OpCanon("config_user", "кто подписывает коммиты", () => null),
            OpCanon("config_list", "все настройки", () => null),
            OpCanon("root", "корень репозитория", () => null),
            Op("git init", Init, Canon.Get("init").Tip(), "local", null, "", "op_init", true, Canon.Get("init").Short),
        })
        {
            b.Margin = new Thickness(0, 0, 6, 6);
            cfg.Children.Add(b);
        }
        var gitConfigBlock = Block("НАСТРОЙКИ GIT", "CrumbInk", cfg);
        Grid.SetRow(gitConfigBlock, 2);
        Grid.SetColumn(gitConfigBlock, 2);
        blocks.Children.Add(gitConfigBlock);

        Grid.SetRow(blocks, 1);
        page.Children.Add(blocks);

        var tail = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*") };
        _findings = Rows("findings");
        // A null item renders as an empty Panel instead of calling FindingView.
        _findings.ItemTemplate = new FuncDataTemplate<JsonObject>((f, _) => f == null ? new Panel() : FindingView(f));
        var findingsBody = new DockPanel();
        var findingsHead = Heads("*,150,100", Lang.T("ПРОВЕРКА СЕКРЕТОВ · НАЙДЕНО"), Lang.T("ЧТО"), Lang.T("В GIT?"));
        DockPanel.SetDock(findingsHead, Avalonia.Controls.Dock.Top);
        findingsBody.Children.Add(findingsHead);
        findingsBody.Children.Add(_findings);
        tail.Children.Add(new Border { Classes = { "pane" }, Child = findingsBody });

        _reports = Rows("reports");
        _reports.ItemTemplate = new FuncDataTemplate<FileInfo>((f, _) => f == null ? new Panel() : ReportView(f));
        _reports.DoubleTapped += (_, _) =>
        {
            // The type test makes a double tap with no selected report do nothing.
            if (_reports.SelectedItem is FileInfo f)
            {
                OpenInCode(f.FullName);
            }
        };
        var reportsBody = new DockPanel();
        // The header names the project subfolder only when a project is set, which matches the
        // folder ShowReports reads.
        var reportsHead = Heads("*,120", Lang.T("ОТЧЁТЫ") + (_project == null ? "" : " · logs\\" + _project.Id), Lang.T("КОГДА"));
        DockPanel.SetDock(reportsHead, Avalonia.Controls.Dock.Top);
        reportsBody.Children.Add(reportsHead);
        reportsBody.Children.Add(_reports);
        var reports = new Border { Classes = { "pane" }, Child = reportsBody, [Grid.ColumnProperty] = 2 };

        tail.Children.Add(reports);
        Grid.SetRow(tail, 2);
        page.Children.Add(tail);

        SetOps(
            Op("секреты", () => Check("safety"),
                "Ищет похожие на секреты файлы, ключи и токены в тексте, тяжёлые бинарники - в слое ИСХОДНИК или GIT-КОПИЯ.",
                "read", "F2", automationId: "check_safety"),
            Op("сверка", () => MirrorRun("verify"), "Сверяет ИСХОДНИК и GIT-КОПИЮ по хэшам BLAKE3.",
                "read", automationId: "check_verify"),
            Op("хранилище", () => Check("storage"), "Проверяет корни: программа, GIT-КОПИИ, DOCS, проекты - и что роли не перепутаны.",
                "read", automationId: "check_storage"),
            Op("BLAKE3", () => Check("blake3"), "Настоящий ли BLAKE3 стоит или запасной SHA-256.",
                "read", automationId: "check_blake3"),
            null,
            Grow(new Border()),
            Op("открыть logs", () => OpenFolder(_project == null ? Paths.ProgramLogs : Path.Combine(Paths.ProgramLogs, _project.Id)),
                "Папка отчётов проекта.", "read", automationId: "open_logs")
);
        // F2 runs the same safety check as the first op, so the key and the button behave
        // identically.
        _keys[Key.F2] = () => Check("safety");

        return page;
    }

    private Dictionary<string, object> BundleValues()
    {
        // Any failure to create the backup folder is swallowed.
        string dir = Path.Combine(Paths.Root, "backup");
        try { Directory.CreateDirectory(dir); } catch {}
        // For project "alpha" the name is "alpha-" plus a yyyyMMdd-HHmm stamp plus ".bundle".
        // Names are distinct only to the minute.
        string name = (_project?.Id ?? "repo") + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".bundle";
        string upstream = Upstream().Branch;
        return new Dictionary<string, object>
        {
            ["bundle"] = Path.Combine(dir, name),
            ["branch"] = !string.IsNullOrEmpty(_state?.Branch) && !_state.Detached ? _state.Branch! : upstream,
        };
    }

    private void Init()
    {
        string dir = LayerFolder();
        // An empty layer folder means none is configured, so only a status message is shown.
        if (dir.Length == 0)
        {
            SetStatus("Папка слоя не задана: ПРОЕКТЫ → ЗАПИСЬ.");
            return;
        }
        if (_repoKind == "own")
        {
            SetStatus("Здесь уже репозиторий.");
            return;
        }
        // Creates the layer folder first; errors here are ignored.
        try { Directory.CreateDirectory(dir); } catch {}

        var entry = Canon.Get("init");
        RunSteps(new Step[]
        {
            GitStep(entry, entry.Argv(new Dictionary<string, object> { ["branch"] = _project?.Branch is { Length: > 0 } b ? b : "main" }), dir),
        });
    }

    private void Check(string what)
    {
        // The safety check needs a project id, so without a project it returns without any
        // message.
        if (_project == null && what == "safety")
        {
            return;
        }
        // Any layer setting other than "mirror" scans the source layer.
        string layer = _settings.Layer == "mirror" ? "mirror" : "source";
        // Any name that is neither "safety" nor "storage" falls through to the blake3 check.
        string[] argv = what switch
        {
            "safety" => ["safety", _project!.Id, "--layer", layer],
            "storage" => ["storage"],
            _ => ["blake3"],
        };
        string note = what switch
        {
            "safety" => "Ищет секреты и тяжёлые файлы в слое: имена вроде .env и *.pem, ключи и токены в тексте, бинарники больше 25 МБ.",
            "storage" => "Проверяет корни хранилища: программа, GIT-КОПИИ, DOCS, проекты.",
            _ => "Проверяет движок хэшей: BLAKE3 или запасной SHA-256.",
        };
        RunSteps(new[] { HubStep(what, argv, note, (code, json) =>
        {
            JsonObject? parsed = null;
            // If the JSON fails to parse or is not an object, parsed stays null. The callback then
            // writes no result line and only refreshes the reports list.
            try { parsed = JsonNode.Parse(json) as JsonObject; } catch {}
            var result = parsed?["result"] as JsonObject;
            if (what == "safety" && result != null)
            {
                // _safety is assigned before ShowChecks and ShowFindings run, because both read
                // it.
                _safety = result;
                var summary = result["summary"] as JsonObject;
                // The prefix comes from the exit code: 0 gives "[OK] " and anything else gives
                // "[ERR] ". Missing summary fields are passed to Lang.F as null.
                AppendLines(new[] { (code == 0 ? "[OK] " : "[ERR] ") + Lang.F("находок {0}: блокирующих {1}, предупреждений {2}",
                    summary?["findings"], summary?["blockers"], summary?["warnings"]) });
                ShowChecks();
                ShowFindings();
            }
            else if (result != null)
            {
                // Only scalar fields are printed, at most six. For example, {"a":1,"b":{},"c":"x"}
                // becomes "a 1 · c x".
                AppendLines(new[] { (code == 0 ? "[OK] " : "[ERR] ") +
                    string.Join(" · ", result.Where(kv => kv.Value is JsonValue).Take(6).Select(kv => kv.Key + " " + kv.Value)) });
            }
            if (parsed?["report"]?.ToString() is { Length: > 0 } report)
            {
                AppendLines(new[] { "[GUI] " + Lang.F("отчёт: {0}", Paths.Short(report)) });
            }
            if (parsed?["error"]?.ToString() is { Length: > 0 } err)
            {
                AppendLines(new[] { "[ERR] " + err });
            }
            // This runs on every callback, so a report file written by the check appears right
            // away.
            ShowReports();
        }) });
    }

    private async Task UpdateService()
    {
        ShowChecks();
        ShowFindings();
        ShowReports();
        // The method does no asynchronous work; the awaited completed task only satisfies the
        // async signature.
        await Task.CompletedTask;
    }

    private void ShowChecks()
    {
        // The list controls stay null until BuildService has run.
        if (_checks == null)
        {
            return;
        }
        _checks.Children.Clear();

        void Line(string icon, string ink, string name, Control state)
        {
            // Each row has a 20-pixel icon, a translated name and an auto-width state pill.
            var row = Cells("20,*,Auto", Sign(icon, ink), Cell(Lang.T(name)), state);
            row.Margin = new Thickness(0);
            _checks.Children.Add(row);
        }

        var summary = _safety?["summary"] as JsonObject;
        // Without a summary the row is neutral. More than 0 blockers makes it BurnInk with a "bad"
        // pill; an unparsable count counts as no blockers.
        Line("shield-check", summary == null ? "CrumbInk"
            : int.TryParse(summary["blockers"]?.ToString(), out var b) && b > 0 ? "BurnInk" : "GitStaged",
            "секреты и тяжёлые файлы",
            summary == null ? Pill("не проверялось", "")
            : Pill(Lang.F("находок {0}", summary["findings"]), int.TryParse(summary["blockers"]?.ToString(), out var f) && f > 0 ? "bad" : "ok"));

        // The mirror and storage rows are fixed hints, because those checks' results are not kept
        // on this page.
        Line("scan-search", "CrumbInk", "сверка зеркала BLAKE3", Pill("кнопка «сверка»", ""));
        Line("hard-drive", "CrumbInk", "корни хранилища", Pill("кнопка «хранилище»", ""));

        // Only an engine path of exactly "blake3" counts as ok. Any other value, including empty,
        // is marked "mod".
        string engine = (_tools?["blake3"] as JsonObject)?["path"]?.ToString() ?? "";
        Line("cpu", engine == "blake3" ? "GitStaged" : "GitModified",
            "движок хэшей", Pill(engine.Length > 0 ? engine : "—", engine == "blake3" ? "ok" : "mod"));
    }

    private void ShowFindings()
    {
        if (_findings == null)
        {
            return;
        }
        JsonArray? all = _safety?["findings"] as JsonArray;
        all ??= new JsonArray();
        // At most 500 findings are shown, and entries that are not JSON objects are skipped.
        var rows = all.OfType<JsonObject>().Take(500).ToList();
        // With no findings, a single row carrying an "empty" key is shown. Its text depends on
        // whether a safety check has run yet.
        _findings.ItemsSource = rows.Count > 0
            ? rows
            : new List<JsonObject>
            {
                new() { ["empty"] = _safety == null
                    ? Lang.T("Нажмите «секреты» (F2): здесь будет, что похоже на секрет или тяжёлый файл.")
                    : Lang.T("Ничего похожего на секреты и тяжёлые файлы.") },
            };
    }

    private Control FindingView(JsonObject f)
    {
        // Placeholder rows from ShowFindings render as a plain note.
        if (f["empty"] is { } note)
        {
            return new TextBlock { Classes = { "note" }, Text = note.ToString(), Margin = new Thickness(10, 8) };
        }
        // Falls back to rel_path, then to an empty string.
        string path = f["path"]?.ToString() ?? f["rel_path"]?.ToString() ?? "";
        string flags = string.Join(", ", (f["flags"] as JsonArray)?.Select(x => x?.ToString()) ?? Array.Empty<string>());
        string sev = f["severity"]?.ToString() ?? "";
        // Without a project, the "in git?" column stays "?".
        Control where = Pill("?");
        if (_project != null)
        {
            where = _outOfProfile.ContainsKey(path) || (flags.Contains("heavy") && !flags.Contains("secret"))
                ? Pill("нет - вне профиля", "ok")
                : Pill(sev == "blocker" ? "да - уйдёт с push" : "проверьте", sev == "blocker" ? "bad" : "mod");
        }
        var row = Cells("*,150,100", Cell(path), Pill(flags.Length > 0 ? flags : sev, sev == "blocker" ? "bad" : "mod"), where);
        row.MinHeight = 28;
        // The tooltip shows the path and flags, plus a line number when the finding has one.
        ToolTip.SetTip(row, path + "\n" + flags + (f["line"] is { } line ? "\n" + Lang.T("строка") + " " + line : ""));
        return row;
    }

    private void ShowReports()
    {
        if (_reports == null)
        {
            return;
        }
        // This is the same folder that the header names and that "open logs" opens.
        string folder = _project == null ? Paths.ProgramLogs : Path.Combine(Paths.ProgramLogs, _project.Id);
        var rows = new List<FileInfo>();
        try
        {
            if (Directory.Exists(folder))
            {
                // Takes the 60 newest *.json files by last write time.
                rows = new DirectoryInfo(folder).GetFiles("*.json").OrderByDescending(f => f.LastWriteTime).Take(60).ToList();
            }
        }
        catch {}
        _reports.ItemsSource = rows;
    }

    private static Control ReportView(FileInfo f)
    {
        var row = Cells("*,120", Cell(f.Name), Cell(When(f.LastWriteTime), right: true));
        row.MinHeight = 26;
        ToolTip.SetTip(row, f.FullName + "\n" + Lang.T("Двойной щелчок - открыть в VS Code."));
        return row;
    }

    /// <summary>Открыть лист или закрыть: второй щелчок снова вернёт зоны.</summary>
    private void ToggleSheet(string sheet)
    {
        // Asking for the sheet that is already open closes it. For example, with "settings" open,
        // ToggleSheet("settings") sets "" and shows the zones again.
        _sheet = _sheet == sheet ? "" : sheet;
        SheetHost.IsVisible = _sheet.Length > 0;
        Zones.IsVisible = _sheet.Length == 0;
        SheetSettings.IsChecked = _sheet == "settings";
        SheetAbout.IsChecked = _sheet == "about";
        // The title button is highlighted only while the about sheet is open.
        TitleButton.Classes.Set("on", _sheet == "about");
        FillSheet();
    }

    private void FillSheet()
    {
        // The body is always cleared, so an empty or unknown sheet name leaves it blank.
        SheetBody.Children.Clear();
        if (_sheet == "settings")
        {
            FillSettings();
        }
        else if (_sheet == "about")
        {
            FillAbout();
        }
        // Runs after filling, so it covers the newly added children.
        Lang.Walk(SheetBody);
    }
}
