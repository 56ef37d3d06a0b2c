/*
 * Builds the registry part of the main window: a row for each registered project, the editor for
 * one entry, the teaching lab block, and the commands that scan, clone, remove, clean and
 * batch-check projects. Most actions go through the hub. A HubStep sends an argument list, and its
 * callback parses the JSON answer, writes [OK] or [ERR] lines to the log, then rereads projects
 * and redraws. Batch status results are stored in _batchStatus by project id, and ProjectView
 * reads them to fill each row's state, branch and ahead cells. Each confirmation dialog sets
 * _asking and calls ApplyBusy before and after, so start buttons stay disabled while it is open.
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
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FenveTix.Core;
using FenveTix.Views;

namespace FenveTix
{
    public partial class MainWindow : Window
    {
        // Строка реестра: проект целиком.
        private Control ProjectView(ProjectItem p)
        {
            // batchStatus stays null until a batch status run has stored a row for this project
            // id; until then the branch, state and ahead cells fall back to blanks or a dash.
            _batchStatus.TryGetValue(p.Id, out JsonObject? batchStatus);
            var markStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            markStack.VerticalAlignment = VerticalAlignment.Center;
            // Each tuple pairs a layer key of p.Layers with the icon drawn for it, and this order
            // is the order of the marks in the row.
            foreach ((string layer, string icon) in new[] { ("source", "folder-code"),
                                                            ("mirror", "folder-git"),
                                                            ("docs", "book-open-text") })
            {
                p.Layers.TryGetValue(layer, out (bool Present, string Kind, string Parent) info);
                // A missing layer folder yields the default tuple (Present false), so it gets the
                // dim colour and the "no folder" tip.
                Control sign = Sign(icon, !info.Present ? "CrumbInk"
                    : info.Kind == "own" ? "Quasar" : "GitModified");
                // The tip follows the colour's choice with one more split: a present folder of
                // kind parent sits inside another repository, and any other non-own kind is
                // reported as having no git.
                ToolTip.SetTip(sign, Lang.T(LayerName(layer)) + ": " +
                                     (!info.Present ? Lang.T("нет папки")
                                      : info.Kind == "own" ? Lang.T("репозиторий")
                                      : info.Kind == "parent" ? Lang.T("внутри чужого репозитория")
                                      : Lang.T("без git")));
                markStack.Children.Add(sign);
            }
            Control stateCell;
            // The checks run in a fixed order: an error key wins, then repo none, then the file
            // count. A files value that is absent or not an integer counts as zero and shows
            // clean; files 4 shows a pill with 4 changes.
            if (batchStatus != null)
            {
                if (batchStatus["error"] != null)
                {
                    stateCell = Pill("ошибка", "bad");
                }
                else if (batchStatus["repo"]?.ToString() == "none")
                {
                    stateCell = Pill("без git", "");
                }
                else if (!int.TryParse(batchStatus["files"]?.ToString(), out int files) || files <= 0)
                {
                    stateCell = Pill("чисто", "ok");
                }
                else
                {
                    stateCell = Pill(Lang.F("{0} изм.", files), "mod");
                }
            }
            else
            {
                // With no batch data yet, the cell is a dim dash instead of a pill.
                stateCell = Cell("—", null, true);
            }
            // An error text takes the tip before the inside note, so a state cell never carries
            // both tips.
            if (batchStatus?["error"] is JsonNode error)
            {
                ToolTip.SetTip(stateCell, error.ToString());
            }
            else if ((batchStatus?["inside"]?.ToString() is string inside) && inside.Length > 0)
            {
                ToolTip.SetTip(stateCell, Lang.F("Своего репозитория нет: папка лежит внутри {0}.", inside));
            }
            // A missing mirror layer gives the default tuple, so the mirror pill reads no.
            p.Layers.TryGetValue("mirror", out (bool Present, string Kind, string Parent) mirror);
            // The last flag marks the row of the currently open project; the folder sign below
            // uses the same test to pick its colour.
            var nameCell = Cell(p.Name, null, false, p.Id == _project?.Id);
            var branchCell = Cell(batchStatus?["branch"]?.ToString() ?? "", null, true);
            string aheadStr = batchStatus?["ahead"]?.ToString();
            // An ahead value that is absent, empty or 0 leaves the cell blank; 3 becomes ↑3.
            Control aheadCell = Cell(aheadStr != null && aheadStr.Length > 0 && aheadStr != "0" ? "↑" + aheadStr : "", "GitStaged", false);
            // The controls go to Cells alongside ProjectColumns in the order: icon, name, branch,
            // state, ahead, mirror pill, layer marks.
            Control grid = Cells(ProjectColumns,
                Sign("folder-git-2", p.Id == _project?.Id ? "Quasar" : "CrumbInk"),
                nameCell,
                branchCell,
                stateCell,
                aheadCell,
                Pill(mirror.Present ? "на месте" : "нет", mirror.Present ? "ok" : ""),
                markStack);
            grid.MinHeight = 30;
            // Hovering anywhere on the row shows the project's source folder.
            ToolTip.SetTip(grid, p.Source);
            return grid;
        }

        // ЗАПИСЬ: одна запись реестра - папки слоёв и ветка.
        private void ShowRecord(ProjectItem? p)
        {
            // _record is the container this view fills; if it does not exist yet there is nothing
            // to draw into.
            if (_record == null)
            {
                return;
            }
            _record.Children.Clear();
            // A null project means no entry to show, so only the empty-registry hint is drawn.
            if (p == null)
            {
                _record.Children.Add(Block("ЗАПИСЬ", "Quasar",
                    Note("Реестр пуст: найдите проекты в папке или создайте учебную лабораторию."), null, null));
                return;
            }
            // Content sits in rows 0, 2, 4, 6 and 8, and the odd rows are fixed gaps of 6 and 10.
            // Column 0 is 92 wide for labels, column 1 stretches for the field and column 2 sizes
            // to its button.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("92,*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,6,Auto,6,Auto,6,Auto,10,Auto"),
            };
            // Строка слоя: подпись, поле папки и кнопка, берущая папку из панели слева (как в RecordCard).
            TextBox LayerRow(int r, string name, string value, string tip) => RecordRow(grid, r, name, value, tip);
            // The text boxes are kept in fields because SaveRecord reads the edited values from
            // them, not from p.
            _recSource = LayerRow(0, "ИСХОДНИК", p.Source, "Папка живого проекта целиком - источник истины.");
            _recMirror = LayerRow(2, "GIT-КОПИЯ", p.Mirror, "Папка чистого зеркала проекта: сюда зеркало копирует то, что пропускает профиль.");
            _recDocs = LayerRow(4, "DOCS", p.Docs, "Папка документов для чтения (необязательно).");
            // The branch field is placed by hand in row 6 instead of through RecordRow, and is
            // left-aligned so it does not stretch across the column.
            _recBranch = Field("main", p.Branch, 120,
                "Ветка по умолчанию: её берут pull и push, пока у ветки нет пары.");
            var branchLabel = Text("ВЕТКА", "colhead");
            Grid.SetRow(branchLabel, 6);
            grid.Children.Add(branchLabel);
            Grid.SetRow(_recBranch, 6);
            Grid.SetColumn(_recBranch, 1);
            _recBranch.HorizontalAlignment = HorizontalAlignment.Left;
            grid.Children.Add(_recBranch);
            // Both buttons capture p, so they act on the entry shown when the record was built,
            // even if the selection changes later.
            Button saveBtn = Op("сохранить", async () => await SaveRecord(p),
                "Записать папки и ветку в реестр корня проектов (hub_projects.json). Пути внутри корня пишутся относительными: папки переезжают вместе с ним.",
                "local", null, "quiet", "record_save");
            Button removeBtn = Op("убрать из реестра", async () => await RemoveRecord(p),
                "Убрать запись из реестра корня проектов (hub_projects.json). Сами папки - ИСХОДНИК, GIT-КОПИЯ, DOCS - не трогаются.",
                "local", null, "quiet", "record_remove");
            // Remove is added before save, so save ends up rightmost in the right-aligned strip.
            var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right };
            strip.Children.Add(removeBtn);
            strip.Children.Add(saveBtn);
            Grid.SetRow(strip, 8);
            Grid.SetColumnSpan(strip, 3);
            grid.Children.Add(strip);
            _record.Children.Add(Block(Lang.T("ЗАПИСЬ") + " · " + p.Name,
                                       "Quasar", grid,
                                       null, null));
            // Reapplies the busy state after the view is rebuilt, as each dialog path in this file
            // also does.
            ApplyBusy();
        }

        private async Task SaveRecord(ProjectItem p)
        {
            // A null field sends an empty string, while a null branch field falls back to main.
            // The answer is logged, and the registry is reread even when saving failed.
            HubAnswer ans = await Hub.Ask(new[] {
                "projects", "set", p.Id,
                "--source", _recSource?.Text ?? "", "--mirror", _recMirror?.Text ?? "",
                "--docs", _recDocs?.Text ?? "", "--branch", _recBranch?.Text ?? "main" });
            AppendLines(new[] { "", "› " + ans.Line,
                ans.Ok ? "[OK] " + Lang.T("запись сохранена") : "[ERR] " + ans.Error }, false);
            // Projects are reloaded and awaited before ShowProject and UpdateProjects redraw from
            // them; RefreshSoon(0) comes last.
            await LoadProjects();
            ShowProject();
            await UpdateProjects();
            RefreshSoon(0);
        }

        private Control BuildLab()
        {
            var note = Text("Десять учебных репозиториев в examples\\lab: первый коммит, индекс, ветки и слияние, конфликт, отставание от «сервера» в папке, отложенное, теги версий, «потерянный» коммит, откат, пара ИСХОДНИК + GIT-КОПИЯ. Ломайте смело: кнопка строит их заново - те же коммиты, те же хэши - и вносит в реестр.", "note");
            // The step runs lab create with replace and register. Its callback lists the names of
            // the created repositories, logs any error and rereads the registry.
            Button create = Op("создать заново",
                () => RunSteps(new[] { HubStep("лаборатория",
                    new[] { "lab", "create", "--replace", "--register" },
                    "Строит десять учебных репозиториев заново (прежние - в Корзину) и вносит их в реестр.",
                    (_, json) => {
                        JsonObject? b = null;
                        // An unparsable answer is swallowed and leaves b null, so each lookup
                        // below yields null and nothing is logged before the reload.
                        try { b = JsonNode.Parse(json) as JsonObject; } catch { }
                        JsonObject? repos = b?["repos"] as JsonObject;
                        if (repos != null)
                        {
                            AppendLines(new[] { "[OK] " + string.Join("  ",
                                repos.Select(r => r.Key)) }, false);
                        }
                        string error = b?["error"]?.ToString();
                        if (error != null && error.Length > 0) { AppendLines(new[] { "[ERR] " + error }, false); }
                        // The continuation is not bound to the UI thread, so the redraw is posted
                        // to the dispatcher; the reload runs whether or not the lab step reported
                        // an error.
                        LoadProjects().ContinueWith(_ => Dispatcher.UIThread.Post(() => { ShowProject(); _ = UpdateProjects(); }));
                    }) }),
                "Строит учебные репозитории examples\\lab заново и вносит их в реестр. Прежние уходят в Корзину.",
                "local", null, "quiet", "lab_create");
            // The guide path is built from Paths.Root, pointing at examples\lab\LAB.md under it.
            Button open = Op("открыть LAB.md",
                () => OpenInCode(Path.Combine(Paths.Root, "examples", "lab", "LAB.md")),
                "Что в каждом репозитории и что в нём попробовать.", "read");
            return Block("УЧЕБНАЯ ЛАБОРАТОРИЯ", "AmberInk",
                new StackPanel { Spacing = 8, Children =
                {
                    note,
                    new WrapPanel { Children = { open } },
                } },
                create, null);
        }

        // Пакет по реестру: запуск hub batch и разбор его итога в лог.
        private void Batch(string action)
        {
            // Any action other than status, mirror-plan and safety falls through to the compare
            // hint.
            string hint = action == "status" ? "git status по всем проектам реестра - в GIT-КОПИИ, где есть её .git, иначе в ИСХОДНИКЕ."
                : action == "mirror-plan" ? "План зеркала для каждого проекта."
                : action == "safety" ? "Проверка секретов и тяжёлых файлов во всех проектах."
                : "Сверка ИСХОДНИКА и GIT-КОПИИ всех проектов.";
            // The callback handles three optional parts of the answer in order: an overall
            // summary, one line per result row, then a report path.
            RunSteps(new[] { HubStep("batch " + action, new[] { "batch", action }, hint,
                (_, json) => { JsonObject? b = null;
                    try { b = JsonNode.Parse(json) as JsonObject; } catch { }
                    JsonObject? summary = b?["summary"] as JsonObject;
                    if (summary != null)
                    {
                        // For example, a summary with ok 5 and dirty 2 is logged as "[GUI] ok 5 ·
                        // dirty 2".
                        AppendLines(new[] { "[GUI] " + string.Join(" · ",
                            summary.Select(kv => kv.Key + " " + kv.Value?.ToString())) }, false);
                    }
                    JsonArray? rows = b?["results"] as JsonArray;
                    if (rows != null)
                    {
                        foreach (JsonObject row in rows.OfType<JsonObject>())
                        {
                            string projectId = row["project_id"]?.ToString() ?? "";
                            // Only status runs refresh _batchStatus, and a row with no project_id
                            // is stored under the empty key; rows from other actions are only
                            // logged.
                            if (action == "status")
                            {
                                _batchStatus[projectId] = row;
                            }
                            string rowError = row["error"]?.ToString();
                            // Each line starts with [ERR] when the row has an error, otherwise
                            // with two spaces. The detail is picked in order: the error, the row
                            // summary, the no-git note, or else layer, branch, change count and
                            // ahead/behind counts.
                            AppendLines(new[] { (rowError == null ? "  " : "[ERR] ") +
                                Lang.T(row["title"]?.ToString() ?? projectId) + ": " +
                                (rowError ?? (row["summary"] is JsonObject rowSummary
                                    ? string.Join(", ", rowSummary.Where(kv => kv.Value is JsonValue)
                                        .Take(6).Select(kv => kv.Key + " " + kv.Value?.ToString()))
                                    : row["repo"]?.ToString() == "none"
                                        ? Lang.T(LayerName(row["layer"]?.ToString() ?? "source")) + " · " + Lang.T("без git")
                                        : Lang.F("{0} · {1} · {2} изм. · ↑{3} ↓{4}",
                                            Lang.T(LayerName(row["layer"]?.ToString() ?? "source")), row["branch"]?.ToString() ?? "", row["files"]?.ToString() ?? "", row["ahead"]?.ToString() ?? "", row["behind"]?.ToString() ?? ""))) }, false);
                        }
                    }
                    string batchReport = b?["report"]?.ToString();
                    if (batchReport != null && batchReport.Length > 0)
                    {
                        AppendLines(new[] { "[GUI] " + Lang.F("отчёт: {0}",
                            Paths.Short(batchReport)) }, false);
                    }
                    // After a status run ShowSide(true) is called; UpdateProjects is then started
                    // for every action.
                    if (action == "status") { ShowSide(true); }
                    UpdateProjects();
                }) });
        }

        // Шаг hub: в лог идут путь рабочей папки и ошибка, если они есть.
        private void RunHubStep(string name, string[] args, string what)
        {
            // Serves steps whose answer needs only the workspace and error fields, such as the
            // remove and clean commands below.
            RunSteps(new[] { HubStep(name, args, what,
                (_, json) => { JsonObject? b = null;
                    try { b = JsonNode.Parse(json) as JsonObject; } catch { }
                    string workspace = b?["workspace"]?.ToString();
                    if (workspace != null && workspace.Length > 0)
                    {
                        AppendLines(new[] { "[OK] " + Paths.Short(workspace) }, false);
                    }
                    string e = b?["error"]?.ToString();
                    if (e != null && e.Length > 0) { AppendLines(new[] { "[ERR] " + e }, false); }
                }) });
        }

        private async Task ScanFolder()
        {
            // A null folder means nothing is picked in the left panel, so the user is told where
            // to pick and nothing runs.
            string folder = PickedFolder();
            if (folder == null)
            {
                SetStatus("Выберите папку в панели слева.");
                return;
            }
            // _asking disables the start buttons through ApplyBusy while the dialog is open, and
            // the finally block resets it even if the dialog throws.
            _asking = true;
            ApplyBusy();
            bool yes;
            try
            {
                yes = await AskDialog.YesNo(this, "Найти проекты в папке?",
                    Lang.F("Папка: {0}", folder) + "\n\n" +
                    Lang.T("Папка, которая сама проект, заводит себя; общая папка - проекты в своих вложенных. Найденные допишутся в реестр, сами папки не трогаются."),
                    "run");
            }
            finally
            {
                _asking = false;
                ApplyBusy();
            }
            if (!yes)
            {
                return;
            }
            // The folder is scanned with --import, so found projects are added to the registry in
            // the same step.
            RunSteps(new[] { HubStep("найти проекты",
                new[] { "projects", "scan", folder, "--import" },
                "Находит проекты во вложенных папках и дописывает их в реестр. Папки не трогает.",
                (_, json) => {
                    JsonObject? b = null;
                    try { b = JsonNode.Parse(json) as JsonObject; } catch { }
                    JsonObject? summary = b?["summary"] as JsonObject;
                    if (summary != null)
                    {
                        // The three summary nodes fill the found, added and already-present slots
                        // in that order.
                        AppendLines(new[] { "[OK] " + Lang.F("найдено {0}, добавлено {1}, уже были {2}",
                            summary["candidates"], summary["imported"], summary["skipped"]) }, false);
                    }
                    string e = b?["error"]?.ToString();
                    if (e != null && e.Length > 0) { AppendLines(new[] { "[ERR] " + e }, false); }
                    LoadProjects().ContinueWith(_ => Dispatcher.UIThread.Post(() => { ShowProject(); _ = UpdateProjects(); }));
                }) });
        }

        // git clone в выбранную папку; после клона запись
        // создаётся в реестре отдельным шагом.
        private async Task Clone()
        {
            // A null text box is treated like an empty address.
            string url = (_cloneUrl?.Text ?? "").Trim();
            if (url.Length == 0)
            {
                SetStatus("Впишите адрес репозитория внизу.");
                return;
            }
            string parent = PickedFolder();
            if (parent == null)
            {
                SetStatus("Выберите папку в панели слева.");
                return;
            }
            // The folder name is the last segment after / or :, with a trailing slash removed and
            // a .git suffix cut without regard to case. Example: host:team/tool.git/ trims to
            // host:team/tool.git, splits to tool.git and ends as tool.
            string name = url.TrimEnd('/').Split(new[] { '/', ':' }).Last();
            if (name.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - 4);
            }
            _asking = true;
            ApplyBusy();
            bool yes;
            try
            {
                yes = await AskDialog.YesNo(this, "Клонировать репозиторий?",
                    Lang.F("Адрес: {0}", url) + "\n" +
                    Lang.F("Куда: {0}", Path.Combine(parent, name)) + "\n\n" +
                    Lang.T("Клон станет проектом реестра."), "run");
            }
            finally
            {
                _asking = false;
                ApplyBusy();
            }
            if (!yes)
            {
                return;
            }
            CanonEntry entry = Canon.Get("clone");
            // dest holds only the folder name; parent is passed to GitStep as the folder to run
            // in, matching the target the dialog showed.
            List<string> argv = entry.Argv(new Dictionary<string, object?>
            {
                ["url"] = url, ["dest"] = name,
            });
            RunSteps(new[] { GitStep(entry, argv, parent,
                (code) => {
                    // A non-zero exit code stops here, so a failed clone is never scanned into the
                    // registry.
                    if (code != 0) { return; }
                    string dest = Path.Combine(parent, name);
                    // The clone folder is scanned with --import and --depth 0, and the registry is
                    // then reread on the UI thread.
                    RunSteps(new[] { HubStep("в реестр",
                        new[] { "projects", "scan", dest, "--import", "--depth", "0" },
                        "Вносит склонированный проект в реестр.",
                        (_, _) => { LoadProjects().ContinueWith(_ => Dispatcher.UIThread.Post(() => { ShowProject(); _ = UpdateProjects(); })); }) });
                }) });
        }

        // Одна запись реестра: hub projects remove - папки не трогаются.
        private async Task RemoveRecord(ProjectItem p)
        {
            _asking = true;
            ApplyBusy();
            bool yes;
            try
            {
                // The dialog names the entry and its source, so the user can see which record
                // goes.
                yes = await AskDialog.YesNo(this, "Убрать из реестра?", p.Name + "\n" + p.Source
                    + "\n\n" + Lang.T("Сами папки не трогаются."), "burn");
            }
            finally
            {
                _asking = false;
                ApplyBusy();
            }
            if (!yes)
            {
                return;
            }
            // Removal and the following fast list run are started as two separate RunSteps calls;
            // only the second one's callback rereads projects and redraws.
            RunHubStep("убрать из реестра", new[] { "projects", "remove", p.Id },
                "Убирает запись из реестра; папки не трогаются.");
            RunSteps(new[] { HubStep("реестр", new[] { "projects", "list", "--fast" }, "",
                (_, _) => { LoadProjects().ContinueWith(_ => Dispatcher.UIThread.Post(() => {
                    ShowProject(); _ = UpdateProjects(); })); }) });
        }

        // hub projects clean: записи без папок и дубли - сперва пробный прогон
        // и вопрос в диалоге, потом сам шаг и перечитываем реестр.
        private async Task CleanRegistry()
        {
            // The dry run supplies the list shown in the dialog; if it fails, the error is logged
            // and nothing else happens.
            HubAnswer dry = await Hub.Ask(new[] { "projects", "clean", "--dry-run" });
            if (!dry.Ok)
            {
                AppendLines(new[] { "[ERR] " + dry.Error }, false);
                return;
            }
            // A missing removed array counts as empty, which ends at the nothing-to-clean status.
            JsonArray removed = dry.Json?["removed"] as JsonArray ?? new JsonArray();
            List<string> rows = removed.OfType<JsonObject>()
                .Select(r => Lang.T(r["title"]?.ToString() ?? "") + " - " + r["reason"]?.ToString()).ToList();
            if (rows.Count == 0)
            {
                SetStatus("В реестре нечего чистить: у всех записей есть папки, дублей нет.");
                return;
            }
            _asking = true;
            ApplyBusy();
            bool yes;
            try
            {
                // The count covers every entry, but at most 12 are listed; with 15 entries the
                // title says 15 and three are left off the list.
                yes = await AskDialog.YesNo(this, "Почистить реестр?", Lang.F("Уйдут записи ({0}):", rows.Count)
                    + "\n" + string.Join("\n", rows.Take(12)) + "\n\n" + Lang.T("Сами папки не трогаются."), "burn");
            }
            finally
            {
                _asking = false;
                ApplyBusy();
            }
            if (!yes)
            {
                return;
            }
            // Only after a yes does the real clean run, followed by a fast list run whose callback
            // rereads the registry.
            RunHubStep("почистить реестр", new[] { "projects", "clean" }, "Убирает из реестра записи без папок и дубли.");
            RunSteps(new[] { HubStep("реестр", new[] { "projects", "list", "--fast" }, "",
                (_, _) => { LoadProjects().ContinueWith(_ => Dispatcher.UIThread.Post(() => {
                    ShowProject(); _ = UpdateProjects(); })); }) });
        }

        // ---------------------------------------------------------------- запуск
        // Общая среда для git-команд: цвет git-вывода, не выводить кавычки путей,
        // не тянуть ввод.
        private static Dictionary<string, string> GitEnv()
        {
            return new Dictionary<string, string>
            {
                ["GIT_CONFIG_COUNT"] = "2",
                ["GIT_CONFIG_KEY_0"] = "color.ui", ["GIT_CONFIG_VALUE_0"] = "always",
                ["GIT_CONFIG_KEY_1"] = "core.quotepath", ["GIT_CONFIG_VALUE_1"] = "false",
                ["GIT_TERMINAL_PROMPT"] = "0",
                ["GIT_EDITOR"] = "true",
                ["GIT_SEQUENCE_EDITOR"] = "true",
            };
        }

        /// <summary>
        /// argv must hold at least the program name. A leading git is swapped for Git.Exe, other
        /// names are used as given, and the rest become arguments; each launch gets the git
        /// environment, whatever the program.
        /// </summary>
        private static Launch ProgramLaunch(IReadOnlyList<string> argv, string folder, string stdin = "")
        {
            var launch = new Launch { Exe = argv[0] == "git" ? Git.Exe : argv[0], Folder = folder,
                Env = GitEnv(), MarkErrors = false, Stdin = stdin };
            launch.Args.AddRange(argv.Skip(1));
            return launch;
        }

        // Запуск нельзя начать, пока идёт другой шаг
        // или горит оконный диалог.
        private void ApplyBusy()
        {
            // Starting is allowed only when no step runs and no dialog is open. The stop button is
            // visible exactly while a step runs, and the command run button stays enabled in every
            // state.
            bool canStart = !_runner.Running && !_asking;
            foreach (Control c in _starters)
            {
                c.IsEnabled = canStart;
            }
            StopButton.IsVisible = _runner.Running;
            CommandRunButton.IsEnabled = true;
        }

        /// <summary>
        /// The checks run in order: known id, active root, argument build, template mode, danger
        /// confirmation. A failed check returns without starting a step.
        /// </summary>
        private async void RunCanon(string id, Dictionary<string, object?>? values = null,
            Action<int>? done = null, string? name = null)
        {
            CanonEntry? entry = Canon.Find(id);
            if (entry == null)
            {
                SetStatus(Lang.F("Операции {0} нет в каноне программы.", id));
                return;
            }
            string? root = ActiveRoot(false);
            if (root == null)
            {
                return;
            }
            List<string> argv;
            try
            {
                // A missing placeholder value raises KeyError, which is reported as a status hint
                // instead of running.
                argv = entry.Argv(values ?? new Dictionary<string, object?>());
            }
            catch (KeyError)
            {
                SetStatus(Lang.F("{0}: не хватает значения - выберите файл, " +
                           "коммит или ветку.", entry.Display));
                return;
            }
            // Template entries are not run; their built command goes to PutTemplate instead.
            if (entry.Mode == "template")
            {
                PutTemplate(entry, argv);
                return;
            }
            // Only danger entries ask for confirmation, and declining stops here.
            if (entry.Risk == "danger" && !await Confirm(entry, argv))
            {
                return;
            }
            // done and name pass through to GitStep unchanged, with the active root as the folder
            // to run in.
            RunSteps(new[] { GitStep(entry, argv, root, done, name) });
        }
    }
}
