/*
 * Builds pieces of the main window and reacts to finished runs: the command-history dropdown,
 * commit detail rows, the project record card, site link buttons, and the checkpoint chain. The
 * checkpoint chain goes mirror write, then mirror verify, then the secrets check, then add and
 * commit. Each step's exit code arrives in a callback wrapped in Then. A nonzero code stops that
 * project and moves the queue on. State shared across calls lives in fields: the _markedDone and
 * _markedStopped counters, the current _plan, and the _recSource, _recMirror and _recDocs boxes of
 * the last record card built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using FenveTix.Core;
using FenveTix.Views;

namespace FenveTix;

public partial class MainWindow
{
    // --- история введённых команд ----------------------------
    /// <summary>Выпадающий список истории: поиск по словам, закрепление,
    /// вставка в командную строку и удаление из истории.</summary>
    private void CommandHistory(StackPanel panel, StackPanel rows, TextBox search, Flyout flyout)
    {
        // Fill is the single refresh point: it clears the rows and rebuilds them from _commands on
        // every search keystroke, every flyout opening, and every pin or forget click.
        void Fill()
        {
            rows.Children.Clear();
            // Empty entries are dropped, so empty text or double spaces give zero words; with zero
            // words Any is false and every listed command is shown.
            string[] words = (search.Text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            foreach (var cmd in _commands.Listed())
            {
                // A command stays only if it contains every word, case-insensitively and in any
                // order: "git push" keeps "push to git" but skips "git pull".
                if (words.Any(word => !cmd.Contains(word, StringComparison.OrdinalIgnoreCase))) continue;
                var pinned = _commands.IsPinned(cmd);
                var pin = new Button
                {
                    Classes = { "tool" },
                    Content = Icons.Sign("pin"),
                    Margin = new Thickness(0, 0, 4, 0)
                };
                pin.Classes.Set("on", pinned);
                ToolTip.SetTip(pin, Lang.T(pinned ? "Снять закрепление." : "Закрепить: стоит первым в списке."));
                // The list is redrawn after toggling so the row reads its new pin state from
                // _commands.
                pin.Click += (_, _) => { _commands.TogglePin(cmd); Fill(); };
                var insert = new Button
                {
                    Classes = { "crumb" },
                    Content = new TextBlock
                    {
                        Text = cmd,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    },
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left
                };
                ToolTip.SetTip(insert, cmd);
                insert.Click += (_, _) =>
                {
                    flyout.Hide();
                    Put(cmd);
                };
                var forget = new Button
                {
                    Classes = { "tool" },
                    Content = Icons.Sign("x"),
                    Margin = new Thickness(4, 0, 0, 0)
                };
                ToolTip.SetTip(forget, Lang.T("Убрать из истории."));
                // The foreach variable is fresh on each iteration, so each row's lambdas act on
                // that row's own command.
                forget.Click += (_, _) => { _commands.Forget(cmd); Fill(); };

                // The pin stays in the default column 0, the command stretches in column 1, and
                // the forget button sits in column 2.
                var row = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
                };
                row.Children.Add(pin);
                Grid.SetColumn(insert, 1);
                Grid.SetColumn(forget, 2);
                row.Children.Add(insert);
                row.Children.Add(forget);
                rows.Children.Add(row);
            }
            // An empty result has two causes; Listed() is asked again to tell an empty history
            // from a search that matched nothing.
            if (rows.Children.Count == 0)
            {
                rows.Children.Add(new TextBlock
                {
                    Classes = { "note" },
                    Text = Lang.T(_commands.Listed().Any() ? "ничего не найдено" : "История команд пуста."),
                    Margin = new Thickness(4, 2)
                });
            }
        }

        // Handlers are added on each call, so a second call on the same controls would make each
        // event run Fill twice.
        search.TextChanged += (_, _) => Fill();
        flyout.Opening += (_, _) =>
        {
            var parent = CommandBox.Parent as Control;
            // The width follows the command box's parent minus 18 but never drops below 420: a
            // parent 800 wide gives 782, 300 gives 420, and no parent gives 420.
            panel.Width = Math.Max(parent == null ? 420 : parent.Bounds.Width - 18, 420);
            Fill();
        };
        // Focus moves to the search box only once the flyout is open, so typing filters at once.
        flyout.Opened += (_, _) => search.Focus();
    }

    // --- сведения о коммите ------------------------------------------
    /// <summary>Строка сведений о коммите: подпись слева, значение справа.</summary>
    private static void CommitFact(Grid facts, int r, string name, string value)
    {
        // The label keeps the default column 0 and the value goes to column 1; the grid must
        // already define row r and two columns.
        var head = Text(name, "caption");
        Grid.SetRow(head, r);
        facts.Children.Add(head);
        var body = new TextBlock
        {
            Text = value,
            TextWrapping = TextWrapping.Wrap,
            FontSize = App.SizeOf("FontPanel", 12)
        };
        Grid.SetRow(body, r);
        Grid.SetColumn(body, 1);
        facts.Children.Add(body);
    }

    /// <summary>Копирует хэш коммита в буфер обмена и сообщает об этом.</summary>
    private async Task CopyCommitHash(GitCommit c)
    {
        // The copy runs only when the window has a clipboard.
        if (Clipboard is { } cb) await cb.SetTextAsync(c.Hash);
        Toast.Show(this, Lang.F("Хэш скопирован: {0}", c.Short));
    }

    // --- контрольная точка ---------------------------------------------
    /// <summary>Шаги контрольной точки проекта после записи GIT-КОПИИ:
    /// сверка с исходником, проверка секретов, затем add и commit.
    /// Любая остановка отмечается, очередь идёт дальше.</summary>
    private void CheckpointMirrored(Queue<ProjectItem> queue, string subject, ProjectItem p, string where, int code)
    {
        // The local functions only define continuations; the chain starts in the Then call at the
        // bottom.
        void Next() => CheckpointNext(queue, subject);
        void Stop(string why)
        {
            // Stop counts the project as stopped, logs it with its name and still calls Next, so
            // one failed project never halts the queue.
            _markedStopped++;
            AppendLines([$"[ERR] {p.Name}: {why}"], false);
            Next();
        }
        void Checked(int clean) => Then(() =>
        {
            // A nonzero exit code from the safety step blocks add and commit for this project.
            if (clean != 0)
            {
                Stop(Lang.T("проверка секретов нашла блокирующее или не прочитала файл - отчёт в logs."));
                return;
            }
            AddAndCommit(p, subject, where, Next, Stop);
        });
        void Verified(int verified) => Then(() =>
        {
            if (verified != 0)
            {
                Stop(Lang.T("GIT-КОПИЯ не сошлась с ИСХОДНИКОМ."));
                return;
            }
            // The secrets check runs on the mirror layer of this project's id, and its exit code
            // goes to Checked.
            RunSteps([HubStep("safety", ["safety", p.Id, "--layer", "mirror"],
                "Проверка секретов и тяжёлых файлов GIT-КОПИИ.",
                Tell(["blockers", "warnings", "errors"]), Checked, where)]);
        });
        Then(() =>
        {
            // Here code is the exit code of the mirror write; only zero leads on to the BLAKE3
            // verify step, whose code goes to Verified.
            if (code != 0)
            {
                Stop(Lang.T("зеркало не записалось - подробности выше."));
                return;
            }
            RunSteps([HubStep("mirror verify", ["mirror", "verify", p.Id],
                "Сверка ИСХОДНИКА и GIT-КОПИИ по BLAKE3.",
                Tell(["same", "changed", "missing", "extra"]), Verified, where)]);
        });
    }

    /// <summary>Есть ли в папке файл или папка с таким именем.</summary>
    private static bool ExistsIn(string folder, string name) =>
        File.Exists(Path.Combine(folder, name)) || Directory.Exists(Path.Combine(folder, name));

    /// <summary>После add: commit с темой контрольной точки.</summary>
    private void CommitAfterAdd(CanonEntry commit, string folder, string subject, string where,
        Action next, Action<string> stop, int added) => Then(() =>
    {
        // The exit code of the add step arrives as the last parameter; a nonzero code ends the
        // project through stop before any commit.
        if (added != 0)
        {
            stop(Lang.T("add не прошёл - подробности выше."));
            return;
        }
        // The commit arguments are built from the checkpoint subject passed as "message".
        RunSteps([GitStep(commit, commit.Argv(new Dictionary<string, object> { ["message"] = subject }), folder,
            committed => Then(() =>
            {
                if (committed != 0)
                {
                    stop(Lang.T("commit не прошёл - подробности выше."));
                    return;
                }
                // A project counts as done only after both add and commit return zero.
                _markedDone++;
                next();
            }), null, where)]);
    });

    // --- итог запуска действия -----------------------------------------
    /// <summary>Сводка, отчёт и ошибка в журнал. План показывается;
    /// после применения без пробного прогона он сбрасывается.</summary>
    private void ShowActionResult(string action, int code, string json)
    {
        JsonObject? root = null;
        // Bad JSON is swallowed, leaving root null, so every lookup below yields null and nothing
        // is printed.
        try { root = JsonNode.Parse(json) as JsonObject; }
        catch { }
        var result = root?["result"] as JsonObject;
        if (result?["summary"] is JsonObject summary)
            AppendLines([Summary(action, summary)], false);
        string? report = root?["report"]?.ToString();
        if (!string.IsNullOrEmpty(report))
            AppendLines(["[GUI] " + Lang.F("отчёт: {0}", Paths.Short(report))], false);
        string? error = root?["error"]?.ToString();
        if (!string.IsNullOrEmpty(error))
            AppendLines(["[ERR] " + error], false);
        // A plan is stored and shown only when the JSON held a result object.
        if (action == "plan" && result != null)
        {
            _plan = result;
            ShowPlan();
        }
        // The plan is cleared only when the dry-run box exists, is explicitly unchecked and apply
        // returned 0. A missing box or an indeterminate state compares unequal to false and keeps
        // the plan. This branch runs even if the JSON failed to parse.
        if (action == "apply" && _dryRun?.IsChecked == false && code == 0)
        {
            _plan = null;
            ShowPlan();
            RefreshSoon(400);
        }
    }

    // --- проекты: карточка записи регистра ------------------------
    // Builds one labelled row: a field, plus a button that copies the folder picked in the
    // side panel. The registry changes only when save is pressed.
    private TextBox RecordRow(Grid grid, int r, string name, string value, string tip)
    {
        var head = Text(name, "colhead");
        Grid.SetRow(head, r);
        grid.Children.Add(head);
        var box = Field("", value, double.NaN, tip);
        Grid.SetRow(box, r);
        Grid.SetColumn(box, 1);
        grid.Children.Add(box);
        var pick = new Button
        {
            Classes = { "tool" },
            Content = Sign("folder-input"),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(pick, Lang.T("Взять папку, выбранную в панели слева. Запишет её кнопка «сохранить»."));
        // The automation id comes from the row index: 0 gives source, 2 gives mirror, any
        // other row gives docs. Its callers (RecordCard, ShowRecord) must keep these indices.
        AutomationProperties.SetAutomationId(pick, "record_pick_" +
            (r == 0 ? "source" : r == 2 ? "mirror" : "docs"));
        pick.Click += (_, _) =>
        {
            // If nothing is picked in the side panel, the field keeps its text and the status line
            // asks for a folder.
            if (PickedFolder() is { } picked) box.Text = picked;
            else SetStatus("Выберите папку в панели слева.");
        };
        Grid.SetRow(pick, r);
        Grid.SetColumn(pick, 2);
        grid.Children.Add(pick);
        return box;
    }

    /// <summary>
    /// Builds the editable card for one registry record, with save and delete buttons.
    /// </summary>
    private StackPanel RecordCard(ProjectItem p)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
            Width = App.SizeOf("RecordWidth", 640)
        };
        // Row 1 is left empty and, being Auto, takes no height. The boxes are stored in fields, so
        // each new card replaces the ones from the previous card.
        _recSource = RecordRow(grid, 0, Lang.T("Основной корень"), p.Source,
            Lang.T("Корень проекта. От него считаются архив, сверка и снимки."));
        _recMirror = RecordRow(grid, 2, Lang.T("Зеркало облака"), p.Mirror,
            Lang.T("Локальная папка зеркала. Может быть другим диском или рядом."));
        _recDocs = RecordRow(grid, 3, Lang.T("Папка бэкапа"), p.Docs,
            Lang.T("Разовые бэкапы из регистра - сюда."));
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 14, 0, 4)
        };
        // The buttons row spans all three columns and is aligned right.
        Grid.SetRow(actions, 4);
        Grid.SetColumnSpan(actions, 3);
        var save = new Button
        {
            Classes = { "small", "accent" },
            Content = Lang.T("сохранить в регистр")
        };
        save.Click += (_, _) => SaveRecord(p);
        var del = new Button
        {
            Classes = { "small" },
            Content = Lang.T("удалить запись")
        };
        del.Click += (_, _) => RemoveRecord(p);
        actions.Children.Add(save);
        actions.Children.Add(del);
        grid.Children.Add(actions);
        return new StackPanel
        {
            Spacing = 8,
            Children = { grid }
        };
    }

    // --- первый показ окна -------------------------------------------
    /// <summary>Вернуть окно на экран, выполнить начальную загрузку и,
    /// если задана папка снимков, сделать снимки.</summary>
    private async Task OpenedStartUp(bool offScreen)
    {
        // The window is placed off screen before loading starts. Snapshots are taken only after
        // StartUp finishes, and only when the shot folder path is non-empty.
        if (offScreen) Position = OffScreen;
        await StartUp();
        if (Program.ShotFolder.Length > 0) await TakeShots(Program.ShotFolder);
    }

    // --- ссылки на сайты ---------------------------------------------
    private void AddSite(WrapPanel sites, string caption, string url, string tip, Control sign)
    {
        var button = new Button
        {
            Classes = { "small" },
            Margin = new Thickness(0, 0, 6, 6)
        };
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7
        };
        content.Children.Add(sign);
        content.Children.Add(new TextBlock
        {
            Text = caption,
            VerticalAlignment = VerticalAlignment.Center
        });
        button.Content = content;
        // The tooltip shows the translated tip, then the URL on its own line.
        ToolTip.SetTip(button, Lang.T(tip) + "\n" + url);
        // The automation id is the caption in lower case, so "GitHub" gives "site_github";
        // captions that differ only in case share an id.
        AutomationProperties.SetAutomationId(button, "site_" + caption.ToLowerInvariant());
        button.Click += (_, _) => OpenUrl(url);
        sites.Children.Add(button);
    }

    // --- корень проектов и импорт реестра --------------------------
    /// <summary>Перейти в раздел проектов и открыть в панели папку над
    /// текущим корнем, чтобы выбрать новый.</summary>
    private void PickProjectsRoot()
    {
        // The section is switched only when it isn't already the projects section.
        if (_settings.Section != "projects") SelectSection("projects");
        if (_rootPath.Length > 0)
            FoldersGo(new DirectoryInfo(_rootPath).Parent?.FullName ?? "", _rootPath);
        SetStatus("Выберите папку в панели слева и снова нажмите на папку у проектов: «Сделать корнем».");
    }

    private void RegistryImported(int code, string json)
    {
        // A failed import logs nothing here and skips the registry reload.
        if (code != 0) return;
        // "added" is counted as an array and "skipped" is printed as given; missing keys show 0.
        // If the JSON isn't readable the line is skipped but the reload still runs.
        if (JsonOf(json) is { } result)
            AppendLines(["[GUI] " + Lang.F("Импорт реестра: добавлено {0}, уже были {1}.",
                (result["added"] as JsonArray)?.Count ?? 0, result["skipped"]?.ToString() ?? "0")], false);
        Then(async () => await ReloadRegistry());
    }
}
