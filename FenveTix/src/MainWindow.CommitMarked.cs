/*
 * Shows the details of a selected commit and runs a batch checkpoint over all marked projects, and
 * also builds the ЗЕРКАЛО page. ShowCommit fetches the commit's files, then fills the details
 * panel and its operation groups. CommitMarked checks its preconditions and builds a queue.
 * CheckpointNext then takes one project at a time through mirror apply, profile path checks, add
 * and commit. Each project ends by calling either next or stop, and the following project starts
 * on a later dispatcher turn. The counters and the _marking and _markedHalt flags are shared
 * across the run, and they are reset only at its start and in the final summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FenveTix.Core;

namespace FenveTix
{
    public partial class MainWindow : Window
    {
        // Без выбранного коммита - подсказка вместо его деталей.
        void ShowCommitNote()
        {
            // The details panel may not exist yet if the page is not built, so the method does
            // nothing until it does.
            if (_commitDetails == null) return;
            _commitDetails.Children.Clear();
            _commitDetails.Children.Add(Note(_repoKind == "own"
                ? "Коммитов ещё нет: сделайте первый в разделе ИЗМЕНЕНИЯ."
                : "Здесь будет выбранный коммит: его файлы и что с ним можно сделать."));
        }

        // Коммит попал в список: заголовок, тема, Автор/Когда/Родители, его файлы и что с ним можно сделать.
        async Task ShowCommit(GitCommit c)
        {
            if (_commitDetails == null) return;
            var root = ActiveRoot(true);
            if (root == null) return;

            // This request token drops stale answers. If the user clicks commit A and then B, A's
            // await may finish after B has raised _commitAsk. A's call then returns without
            // touching the panel.
            int ask = ++_commitAsk;
            var files = await Git.CommitFiles(root, c.Hash);
            if (ask != _commitAsk) return;

            var d = _commitDetails;
            d.Children.Clear();

            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            header.Children.Add(RefChip("local", c.Short));
            var copy = new Button();
            copy.Classes.Add("tool"); copy.Content = Sign("copy");
            ToolTip.SetTip(copy, Lang.T("Скопировать полный хэш коммита."));
            copy.Click += async (_, _) => await CopyCommitHash(c);
            Grid.SetColumn(copy, 2);
            header.Children.Add(copy);
            d.Children.Add(header);

            d.Children.Add(new TextBlock { Text = c.Subject, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap });

            var facts = new Grid { ColumnDefinitions = new ColumnDefinitions("84,*"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto") };
            void Fact(int row, string name, string value)
            {
                var key = new TextBlock { Classes = { "caption" }, Text = Lang.T(name) };
                var val = new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap };
                Grid.SetRow(key, row);
                Grid.SetRow(val, row);
                Grid.SetColumn(val, 1);
                facts.Children.Add(key);
                facts.Children.Add(val);
            }
            Fact(0, "автор", c.Author + " <" + c.Mail + ">");
            Fact(1, "когда", c.When.ToString("dd.MM.yyyy HH:mm"));
            // Each parent is cut to at most 7 characters, and Math.Min keeps a shorter hash from
            // throwing. With two or more parents, the line also gets a merge marker.
            Fact(2, "родители", c.Parents.Length == 0
                ? Lang.T("нет - это первый коммит")
                : string.Join(", ", c.Parents.Select(p => p.Substring(0, Math.Min(7, p.Length)))) + (c.Parents.Length > 1 ? "  · " + Lang.T("слияние") : ""));
            d.Children.Add(facts);

            // The title counts every file. The list below shows at most the first 200, so a commit
            // with 350 files reads 350 but lists 200 rows.
            d.Children.Add(Text(Lang.F("ФАЙЛЫ КОММИТА · {0}", files.Count), "blocktitle"));
            var list = new StackPanel { Spacing = 2 };
            foreach (var (status, file, add, del) in files.Take(200))
            {
                var stats = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
                if (add > 0) stats.Children.Add(Cell("+" + add, "GitStaged", false, false));
                if (del > 0) stats.Children.Add(Cell("−" + del, "GitDeleted", false, false));
                var row = Cells("24,*,Auto", Letter(status), Cell(file), stats);
                row.Margin = new Thickness(0);
                ToolTip.SetTip(row, file);
                list.Children.Add(row);
            }
            d.Children.Add(list);

            // Each operation's factory returns a fresh copy of this dictionary, so one operation
            // changing its parameters cannot affect another's.
            var values = new Dictionary<string, object> { ["commit"] = c.Hash };
            d.Children.Add(OpGroup("НИЧЕГО НЕ МЕНЯЕТ", "TextMuted",
                OpCanon("show", "показать", () => new Dictionary<string, object>(values))));
            d.Children.Add(OpGroup("НОВЫЙ КОММИТ ПОВЕРХ", "TextMuted",
                OpCanon("revert", "revert", () => new Dictionary<string, object>(values)),
                OpCanon("cherry_pick", "cherry-pick в текущую", () => new Dictionary<string, object>(values))));
            // Soft reset removes only the last commit, so it is offered only when the shown commit
            // is the current HEAD. It also needs no commit parameter.
            bool isHead = c.Hash == _state?.Head;
            var rewrite = new List<Control>();
            if (isHead) rewrite.Add(OpCanon("reset_soft", "убрать последний (soft)", () => new Dictionary<string, object>()));
            rewrite.Add(OpCanon("reset_hard", "сбросить сюда (hard)", () => new Dictionary<string, object>(values)));
            d.Children.Add(OpGroup("ПЕРЕПИСЫВАЕТ ИСТОРИЮ", "BurnInk", rewrite.ToArray()));

            ApplyBusy();
        }

        // Параметры выбранного коммита; без выбора - null.
        Dictionary<string, object> CommitValues()
            => _commit == null ? null : new Dictionary<string, object> { ["commit"] = _commit };

        // Имя из поля внизу для выбранного коммита; без имени или коммита - подсказка и null.
        Dictionary<string, object> RefValues(string place)
        {
            // A missing field counts as empty. The trimmed name becomes both the value under the
            // caller's key and the message.
            string name = (_refField?.Text ?? "").Trim();
            if (name.Length == 0 || _commit == null) { SetStatus("Выберите коммит и впишите имя внизу."); return null; }
            return new Dictionary<string, object>
                { ["commit"] = _commit, [place] = name, ["message"] = name };
        }

        // ---------------- коммит всех отмеченных -------------------------
        Control BuildMarkedCommit()
        {
            _markedSubject = Field("тема коммита отмеченных", "", double.NaN,
                "Тема коммита - одна для всех отмеченных проектов: что сделано и зачем.", "marked_subject");
            // Pressing Enter in the subject field starts the same batch as the button and stops
            // the key from being handled further.
            _markedSubject.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter) { CommitMarked(); e.Handled = true; }
            };
            _markedCommit = Op("КОММИТ ОТМЕЧЕННЫХ", CommitMarked,
                "Контрольная точка каждого отмеченного проекта в его GIT-КОПИИ: зеркало ИСХОДНИК → GIT-КОПИЯ, сверка BLAKE3, проверка секретов, проверка профилем, add и commit с этой темой. Проект, где шаг говорит «нет», останавливается, остальные идут дальше.",
                "local", null, "fill", "marked_commit", true);
            _markedCommit.HorizontalAlignment = HorizontalAlignment.Stretch;
            var inner = new StackPanel { Spacing = 6, Margin = new Thickness(8, 6, 8, 8),
                Children = { _markedSubject, _markedCommit } };
            return new Border { Classes = { "hsep" }, Padding = new Thickness(0), Child = inner };
        }

        // Отмеченные проекты идут по порядку, каждый - в свою GIT-КОПИЮ.
        void CommitMarked()
        {
            // A batch cannot start while a runner job, a prompt or another batch is active. This
            // keeps the shared counters from being reused mid-run.
            if (_runner.Running || _asking || _marking) return;
            // The order comes from _projects, not from the marked set, so projects are processed
            // in list order.
            var targets = _projects.Where(p => _markedProjects.Contains(p.Id)).ToList();
            if (targets.Count == 0) { SetStatus("Отметьте проекты в колонке слева."); return; }
            string subject = (_markedSubject?.Text ?? "").Trim();
            if (subject.Length == 0)
            {
                SetStatus("Напишите тему коммита отмеченных.");
                _markedSubject?.Focus(); return;
            }

            // The counters are cleared before _marking is set. The final summary reads them after
            // the last project reports back.
            _markedDone = _markedClean = _markedStopped = 0;
            _marking = true;
            _markedHalt = false;
            AppendLines(new[] { "", "[GUI] " + Lang.F("Коммит отмеченных ({0}): контрольная точка каждого в его GIT-КОПИИ.", targets.Count) });
            CheckpointNext(new Queue<ProjectItem>(targets), subject);
        }

        /// <summary>
        /// Posts the next step to the UI dispatcher instead of calling it inside the current
        /// callback. Each project therefore starts on a fresh dispatcher turn.
        /// </summary>
        static void Then(Action next) => Dispatcher.UIThread.Post(next);

        // JSON-объект из строки; не разобрался - null.
        static JsonObject JsonOf(string json)
        { try { return JsonNode.Parse(json) as JsonObject; } catch { return null; } }

        /// <summary>
        /// Builds a runner callback that ignores the exit code and logs selected summary fields.
        /// The summary is read from result.summary, or from a top-level summary if that is missing.
        /// Fields that are absent or JSON null are skipped. For example, keys copied, deleted,
        /// errors with summary {"copied":3,"errors":0} log "copied 3 · errors 0". If no key is
        /// present, nothing is written.
        /// </summary>
        Action<int, string> Tell(params string[] keys)
            => (_, json) =>
            {
                // Both text that cannot be parsed and valid JSON that is not an object give null
                // here, and the callback then stays silent.
                var o = JsonOf(json);
                var s = (o?["result"]?["summary"] ?? o?["summary"]) as JsonObject;
                if (s == null) return;
                string line = string.Join(" · ", keys.Where(k => s[k] != null).Select(k => k + " " + s[k]));
                if (line.Length > 0) AppendLines(new[] { "[GUI] " + line });
            };

        // Следующий отмеченный проект; очередь пуста или остановлена - итог.
        void CheckpointNext(Queue<ProjectItem> queue, string subject)
        {
            // The batch ends when the queue is empty or a halt was requested. After a halt, the
            // projects still queued are named as not started.
            if (queue.Count == 0 || _markedHalt)
            {
                string summary = Lang.F("Коммит отмеченных: сделано {0}, без изменений {1}, остановлено {2}.",
                    _markedDone, _markedClean, _markedStopped);
                if (_markedHalt && queue.Count > 0)
                    summary += " " + Lang.F("СТОП: не начаты {0}.", string.Join(", ", queue.Select(q => q.Name)));
                AppendLines(new[] { "[GUI] " + summary });
                SetStatus(summary);
                // The subject is kept after any stop or halt, so the user can retry with the same
                // text. It is cleared only when every project finished or was clean.
                if (_markedStopped == 0 && !_markedHalt && _markedSubject != null) _markedSubject.Text = "";
                // Both flags are cleared here, and only here at the end of a run, so a new batch
                // can start afterwards.
                _marking = _markedHalt = false;
                RefreshSoon();
                return;
            }
            // Declared before Stop, so Stop captures the project it is reporting on.
            var p = queue.Dequeue();

            // проект остановлен шагом: строка в журнал, и очередь идёт дальше
            void Stop(string why)
            {
                // A stopped project counts toward the summary but does not halt the batch. The
                // queue continues on the next dispatcher turn.
                _markedStopped++;
                AppendLines(new[] { "[GUI] " + p.Name + ": " + why });
                Then(() => CheckpointNext(queue, subject));
            }

            // разводка: нет своего репозитория в GIT-КОПИИ - рукой, в разделе ЗЕРКАЛО и ИЗМЕНЕНИЯ
            if (!p.Layers.TryGetValue("mirror", out var mirrorLayer) || !mirrorLayer.Present || mirrorLayer.Kind != "own")
            { Stop(Lang.T("у GIT-КОПИИ нет своего репозитория - первый коммит делают по шагам, в разделе ЗЕРКАЛО и ИЗМЕНЕНИЯ.")); return; }
            AppendLines(new[] { "", "[GUI] " + Lang.F("{0} - контрольная точка", p.Name) });
            // Log label used for every step of this project. The same label is passed down to the
            // add and commit steps.
            string where = Lang.T(LayerName("mirror")) + " · " + p.Name;
            // Only the mirror apply step runs here. Its exit code goes to CheckpointMirrored
            // together with the queue and subject, so the chain continues from there.
            RunSteps(new[] { HubStep("mirror apply",
                    new[] { "mirror", "apply", p.Id, "--apply" },
                    "Зеркало: ИСХОДНИК → GIT-КОПИЯ по профилю проекта.",
                    Tell("copied", "deleted", "errors"),
                    code => CheckpointMirrored(queue, subject, p, where, code), where) });
        }

        // add путей и commit с темой; до git-а пути проверяются профилем проекта.
        async Task AddAndCommit(ProjectItem p, string subject, string where, Action next, Action<string> stop)
        {
            // An exception from git, the hub or file checks becomes a stop reason with its
            // message. The failing project is then counted as stopped instead of the error
            // escaping the chain.
            try { await AddAndCommitWithin(p, subject, where, next, stop); }
            catch (Exception ex) { stop(ex.Message); }
        }

        async Task AddAndCommitWithin(ProjectItem p, string subject, string where, Action next, Action<string> stop)
        {
            string folder = p.Mirror;
            var st = await Git.Status(folder);
            // A null status means git could not read the mirror folder.
            if (st == null) { stop(Lang.T("git не прочитал GIT-КОПИЮ.")); return; }
            // Distinct removes repeated paths that status may report for more than one file entry.
            var paths = st.Files.Select(f => f.Path).Distinct().ToList();
            if (paths.Count == 0)
            { _markedClean++; AppendLines(new[] { "[OK] " + p.Name + ": " + Lang.T("в GIT-КОПИИ нечего коммитить.") }); next(); return; }

            // удалённые пути профилем не проверяются
            var existing = paths.Where(x => Directory.Exists(Path.Join(folder, x)) || File.Exists(Path.Join(folder, x))).ToList();
            if (existing.Count > 0)
            {
                // Existing paths go to the hub as newline-separated stdin, with a timeout value of
                // 120.
                var answer = await Hub.Ask(new[] { "check-paths", p.Id, "--layer", "mirror", "--stdin" }, string.Join("\n", existing), 120);
                // An answer counts only if it has both an allowed and a blocked array. Otherwise
                // the project stops with the hub's error text, or with its output line when the
                // error is empty.
                if (!(answer.Json?["allowed"] is JsonArray allowedJson) || !(answer.Json?["blocked"] is JsonArray))
                { stop(Lang.F("проверка профилем не состоялась: {0}", answer.Error.Length > 0 ? answer.Error : answer.Line)); return; }
                // The comparison ignores case, so "Src/A.cs" matches an allowed "src/a.cs".
                var allowed = new HashSet<string>(allowedJson.Select(n => n?.ToString() ?? ""), StringComparer.OrdinalIgnoreCase);
                // Any existing path not in allowed is refused, even if blocked does not list it.
                // For example, 7 refused paths stop the project with the count 7 and the first 5
                // names.
                var refused = existing.Where(x => !allowed.Contains(x)).ToList();
                if (refused.Count > 0)
                { stop(Lang.F("профиль не пропускает {0}: {1}", refused.Count, string.Join(", ", refused.Take(5)))); return; }
            }

            var add = Canon.Get("add");
            var commit = Canon.Get("commit");
            // After add, CommitAfterAdd receives the add result together with next and stop, so
            // the commit step decides how this project ends.
            RunSteps(new[] { GitStep(add, add.Argv(new Dictionary<string, object> { ["paths"] = paths }), folder,
                added => CommitAfterAdd(commit, folder, subject, where, next, stop, added), null, where) });
        }

        Control BuildMirror()
        {
            // Rows hold the title, the profile block, the plan tiles and the plan list, and the
            // list takes the remaining height.
            var page = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*") };
            var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 10),
                Children = { new TextBlock { Classes = { "pagetitle" }, Text = Upper(Lang.T("ЗЕРКАЛО")) }, new TextBlock { Classes = { "caption" }, Text = "→ " + Lang.T("ИСХОДНИК в GIT-КОПИЮ") } } };
            page.Children.Add(head);

            _profileBox = new StackPanel { Spacing = 8 };
            // The dry run starts checked, so ПРИМЕНИТЬ writes nothing until the user unchecks it.
            _dryRun = new CheckBox { Classes = { "tick" }, Content = Lang.T("сухой прогон"), IsChecked = true };
            ToolTip.SetTip(_dryRun, Lang.T("ПРИМЕНИТЬ только покажет, что сделал бы, и ничего не запишет. Снимите, чтобы записать."));
            var profile = Block("ПРОФИЛЬ", "Quasar", _profileBox, _dryRun);
            profile.Margin = new Thickness(0, 0, 0, 10);
            Grid.SetRow(profile, 1);
            page.Children.Add(profile);

            // Five equal tile columns with 8-pixel gaps between them.
            _planTiles = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*,8,*,8,*,8,*"), Margin = new Thickness(0, 0, 0, 10) };
            Grid.SetRow(_planTiles, 2);
            page.Children.Add(_planTiles);

            _planList = Rows("plan");
            // A null item renders as an empty panel, so the list never gets a null control.
            _planList.ItemTemplate = new FuncDataTemplate<PlanRow>((row, _) => row != null ? PlanView(row) : new Panel());

            // заголовки - над столбцами строк плана
            var planPanel = new DockPanel();
            // The header widths 110, * and 220 match the columns of the plan rows below.
            var planHead = Heads("110,*,220", Lang.T("ДЕЙСТВИЕ"), Lang.T("ПУТЬ"), Lang.T("ПОЧЕМУ"));
            DockPanel.SetDock(planHead, Dock.Top);
            planPanel.Children.Add(planHead);
            planPanel.Children.Add(_planList);
            var planFrame = new Border { Classes = { "pane" }, Child = planPanel };
            Grid.SetRow(planFrame, 3);
            page.Children.Add(planFrame);

            // Fills the plan area when the page is built, before any run has happened.
            ShowPlan();
            SetOps(
                Op("план", () => MirrorRun("plan"),
                    "Строит план ИСХОДНИК → GIT-КОПИЯ по профилю: что скопировать, обновить, удалить. Ничего не пишет. Отчёт - в logs\\<проект>.",
                    "read", "F2", "", "mirror_plan", false),
                Op("сверить BLAKE3", () => MirrorRun("verify"),
                    "Сверяет ИСХОДНИК и GIT-КОПИЮ по хэшам BLAKE3: совпадает ли копия с проектом. Ничего не пишет.",
                    "read", null, "", "mirror_verify", false),
                null,
                Grow(new TextBlock { Classes = { "caption" }, Text = Lang.T("после - переключитесь на GIT-КОПИЮ и закоммитьте её"),
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) }),
                Op("ПРИМЕНИТЬ", () => MirrorRun("apply"),
                    "Выполняет план: копирует разрешённые профилем файлы в GIT-КОПИЮ, обновляет изменённые, убирает лишние. ИСХОДНИК не меняется, .git защищён. С галочкой «сухой прогон» только показывает.",
                    "local", null, "fill", "mirror_apply", false));
            // F2 runs the same plan action as the plan button.
            _keys[Key.F2] = () => MirrorRun("plan");

            return page;
        }
    }
}
