/*
 * Runs git and hub commands as a queue of steps in the main window, and switches between the
 * window's sections. GitStep and HubStep describe a command, and Confirm asks the user before a
 * dangerous one. RunSteps feeds a shared queue that NextStep starts one step at a time through
 * _runner. OnOutput and OnFinished handle the output and the end of each step, and OnFinished then
 * starts the next queued step or the next typed command. The section row is built once with a
 * badge per section, and choosing a section rebuilds the page and starts its asynchronous update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FenveTix.Core;
using FenveTix.Views;
using Brushes = Avalonia.Media.Brushes;

namespace FenveTix;

public partial class MainWindow
{
    // Запись кладёт тот же маршрут, что и у кнопки.
    Step GitStep(CanonEntry entry, List<string> argv, string root, Action<int>? done = null,
                 string? name = null, string where = "") =>
        new()
        {
            // The default name takes the first two words of the display text for git commands and
            // one word otherwise, so a display of "git commit --amend" becomes "git commit".
            Name = name ?? string.Join(' ', entry.Display.Split(' ').Take(argv[0] == "git" ? 2 : 1)),
            Launch = ProgramLaunch(Canon.Fit(argv).Argv, root, Canon.Fit(argv).Rewrote),
            Shown = Canon.Brief(argv),
            What = entry.What, Undo = entry.Undo, Done = done, Where = where,
        };

    /// <summary>
    /// Hub steps are always quiet: their output is collected and passed whole to read, together
    /// with the exit code, when the process ends.
    /// </summary>
    Step HubStep(string name, IReadOnlyList<string> args, string what,
                 Action<int, string> read, Action<int>? done = null, string where = "") =>
        new()
        {
            Name = name, Launch = Hub.Launch(args), Shown = Hub.Line(args),
            What = what, Quiet = true, Read = read, Done = done, Where = where,
        };

    // Обычную — запросом; с тегом typed — напечатанным словом.
    Task<bool> Confirm(CanonEntry entry, List<string> argv) =>
        Confirm(argv, entry.What, entry.Undo, entry.Tags.Contains("typed"));

    /// <summary>
    /// Uses a fixed generic warning with no undo line, and never asks for a typed word.
    /// </summary>
    Task<bool> ConfirmLoss(List<string> argv) =>
        Confirm(argv, Lang.T("Эта команда может стереть незакоммиченную работу или переписать историю, "
                      + "которую видят другие."), "", false);

    /// <summary>
    /// The dialog text is built from the brief command, the explanation, a line of uncommitted
    /// counts when there are any, and the undo hint when it is not empty.
    /// </summary>
    async Task<bool> Confirm(List<string> argv, string what, string undo, bool typedWord)
    {
        var text = new StringBuilder();
        text.Append(Canon.Brief(argv)).Append('\n').Append(what);

        var s = _state;
        // The counts line appears only when the three counts add up to more than zero: with 2
        // staged, 0 changed and 1 new it shows; with all zero, or with no state yet, it is left
        // out.
        if (s is not null && s.StagedCount + s.ChangedCount + s.NewCount > 0)
            text.Append('\n').Append(Lang.F("Сейчас не закоммичено: в индексе {0}, изменено {1}, новых {2}.",
                s.StagedCount, s.ChangedCount, s.NewCount));
        if (undo.Length > 0)
            text.Append('\n').Append(undo);

        // _asking marks the window busy while the dialog is open, and the finally block clears it
        // even if the dialog throws.
        _asking = true;
        ApplyBusy();
        try
        {
            // Typing the word is asked only when the entry has the typed tag and the setting is
            // on; otherwise a plain yes/no dialog is shown.
            return typedWord && _settings.TypedConfirm
                ? await AskDialog.Typed(this, Lang.T("Опасная команда"), text.ToString(), "RESET", "burn")
                : await AskDialog.YesNo(this, Lang.T("Опасная команда"), text.ToString(), "burn");
        }
        finally
        {
            _asking = false;
            ApplyBusy();
        }
    }

    // --- прогон ----------------------------------------------------------

    // Очередь из отдельных прогонов. Первый идёт сразу, остальные
    // ждут конца предыдущего; СТОП очередь сбрасывает.
    void RunSteps(params Step[] steps)
    {
        foreach (var s in steps)
            _steps.Enqueue(s);
        // If a step is already running, the new steps just wait; OnFinished takes them off the
        // queue one by one.
        if (!_runner.Running)
            NextStep();
    }

    void NextStep()
    {
        // Guards against starting a second process and against an empty queue, so calling this
        // more than once does no harm.
        if (_runner.Running || _steps.Count == 0)
            return;

        var step = _steps.Dequeue();
        _step = step;
        _runName = step.Name;
        _started = DateTime.Now;
        // Quiet output and the ANSI parser state belong to a single step, so both are reset before
        // each one starts.
        _quietOutput.Clear();
        _ansi.Reset();

        if (_sheet.Length > 0)
            ToggleSheet(_sheet);   // прогон — поверх и окна готовности

        // Перед выводом — заголовок, ровно что идёт и пояснение.
        var head = new List<string> { "", $"===== {_runName} · {(step.Where.Length > 0 ? step.Where : LayerWord())} =====" };
        // The prompt is "› " when the program is Python and "$ " for every other program.
        head.Add((step.Launch.Exe == Paths.Python ? "› " : "$ ") + step.Shown);
        if (_settings.Explain && step.What.Length > 0)
        {
            head.Add("  ↳ " + Lang.T(step.What));
            // An undo text of "—" marks no undo and is not printed.
            if (step.Undo.Length > 0 && step.Undo != "—")
                head.Add("  ↳ " + Lang.T(step.Undo));
        }
        AppendLines(head);

        // Start returns an error text or null; on an error the rest of the queue is dropped and no
        // step stays current, so a chain never goes on past a step that failed to launch.
        var error = _runner.Start(step.Launch);
        if (error is not null)
        {
            AppendLines(new[] { "[ERR] " + Lang.F("не запустилось: {0}", error) });
            SetStatus("Не запустилось: причина в терминале.");
            _steps.Clear();
            _step = null;
            return;
        }

        SetStatus(_runName);
        ShowClock();
        _clock.Start();
        ActivityText.Text = _runName + "…";
        ActivityDot.Classes.Set("pulse", true);
        ActivityRow.IsVisible = true;
        ApplyBusy();
    }

    void OnOutput(IReadOnlyList<string> lines)
    {
        // Тихий шаг пишет в терминал только ошибки,
        // остальной вывод копится для разбора по окончании.
        if (_step?.Quiet == true)
        {
            // A line counts as an error only when it starts with the exact ordinal prefix "[ERR]
            // ".
            foreach (var line in lines)
            {
                // Error lines are still shown live; everything else waits in _quietOutput until the step
                // ends.
                if (line.StartsWith("[ERR] ", StringComparison.Ordinal)) AppendLines(new[] { line });
                else _quietOutput.AppendLine(line);
            }
            return;
        }
        AppendLines(lines, true);
    }

    // Время идущей команды — справа, обновляется не реже раза в секунду.
    void ShowClock()
    {
        var e = DateTime.Now - _started;
        // Under an hour the format is minutes and seconds, so 75 s shows as 01:15; from an hour
        // up, hours are added, so 3725 s shows as 1:02:05.
        ClockText.Text = e.TotalHours >= 1 ? e.ToString(@"h\:mm\:ss") : e.ToString(@"mm\:ss");
    }

    void StopRun()
    {
        if (!_runner.Running) return;
        // The queue is cleared before Stop so that finishing the stopped step does not start the
        // next one; lines waiting in the command line go too.
        _steps.Clear();
        _queued.Clear();
        // If marking is in progress, the stop is recorded in _markedHalt.
        if (_marking) _markedHalt = true;
        AppendLines(new[] { "[GUI] " + Lang.T("остановлено кнопкой СТОП") });
        _runner.Stop();
    }

    void OnFinished(int code, bool stopped)
    {
        _clock.Stop();
        ShowClock();
        ActivityDot.Classes.Set("pulse", false);
        ActivityRow.IsVisible = false;

        // The finished step is taken and cleared before any callback runs, so a callback that
        // queues new work does not see it as still current.
        var step = _step; _step = null;
        _ansi.Reset(); // состояние ANSI не переносится в следующий процесс
        if (step?.Quiet == true)
        {
            // An exception from Read is printed to the terminal instead of escaping, so the finish
            // handling below still runs.
            try { step.Read?.Invoke(code, _quietOutput.ToString()); }
            catch (Exception ex) { AppendLines(new[] { "[GUI ERROR] " + ex.Message }); }
        }

        // The exit code is added only for a real failure: code 128 gives "FAILED: name · time ·
        // exit 128", while a stopped step shows STOPPED without a code.
        var verdict = stopped ? "STOPPED" : code == 0 ? "OK" : "FAILED";
        AppendLines(new[] { $"===== {verdict}: {_runName} · {ClockText.Text}"
            + (code != 0 && !stopped ? " · exit " + code : "") + " =====" });

        SetStatus(stopped ? Lang.F("Остановлено: {0}", _runName)
            : code == 0 ? Lang.F("Готово: {0}", _runName)
            : Lang.F("{0}: ошибка - подробности в терминале.", _runName));

        // Done gets the exit code whether the step succeeded, failed or was stopped.
        try { step?.Done?.Invoke(code); }
        catch (Exception ex) { AppendLines(new[] { "[GUI ERROR] " + ex.Message }); }

        if (stopped || code != 0)
            _steps.Clear();      // ошибка или СТОП обрывают длинную цепочку
        ApplyBusy();

        // Set by AskToClose: once the stopped step has ended, the window closes and nothing
        // further is started.
        if (_closeAfterRun)
        {
            Close();
            return;
        }

        // When the queue is empty, the next typed command runs and the state is refreshed.
        if (_steps.Count > 0)
            NextStep();
        else
        {
            NextCommand();
            RefreshSoon(0);
        }
    }

    void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Only a close by the user is cancelled while a command runs; for other close reasons the
        // process is stopped and closing continues.
        if (_runner.Running && e.CloseReason == WindowCloseReason.WindowClosing)
        {
            e.Cancel = true;
            if (!_closeAfterRun)
                AskToClose();
            return;
        }

        if (_runner.Running)
            _runner.StopForClose();
        KeepCommand();
        SaveWindow();
    }

    async void AskToClose()
    {
        // Blocks a second dialog when close is pressed again while the first is still open.
        if (_closeAsking) return;
        _closeAsking = true;
        try
        {
            if (!await AskDialog.YesNo(this,
                "Закрыть окно и остановить команду?",
                Lang.F("Идёт «{0}».", _runName) + "\n"
                + Lang.T("Команда будет остановлена вместе со всем, что она запустила."),
                "burn"))
                return;
            // The command may have ended while the dialog was open; in that case the window closes
            // at once, otherwise it closes from OnFinished after the stop.
            if (!_runner.Running) { Close(); return; }
            _closeAfterRun = true;
            StopRun();
        }
        finally { _closeAsking = false; }
    }

    // --- разделы --------------------------------------------------

    // Разделы делят строку поровну, между ними зазор в 7.
    void BuildSections()
    {
        // The row is rebuilt from scratch, and the badge map is cleared along with it so it never
        // points at old controls.
        SectionRow.Children.Clear();
        SectionRow.ColumnDefinitions.Clear();
        _badges.Clear();

        foreach (var (id, icon, labelKey, hintKey, tipKey) in SectionList)
        {
            var head = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 7,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            head.Children.Add(Icons.Sign(icon));
            head.Children.Add(new TextBlock { Classes = { "sectionname" }, Text = Upper(Lang.T(labelKey)) });

            var body = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            body.Children.Add(head);
            body.Children.Add(new TextBlock { Classes = { "hint" }, Text = Lang.T(hintKey), TextTrimming = TextTrimming.CharacterEllipsis });

            // Синий намёк там, где внутри лежит то, что ждёт разбора.
            var label = new TextBlock();
            var badge = new Border
            {
                Classes = { "pill" }, Child = label, HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 4, 6, 0),
                IsVisible = false, IsHitTestVisible = false,
            };
            // Badges are stored by section id so that SetBadge can reach them later without
            // searching the visual tree.
            _badges[id] = (badge, label);

            var item = new ToggleButton
            {
                Classes = { "switch", "section" }, Tag = id, Content = body,
                HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 48,
            };
            AutomationProperties.SetAutomationId(item, "section_" + id);
            ToolTip.SetTip(item, Lang.T(labelKey) + "\n" + Lang.T(tipKey));
            item.Click += (_, _) => SelectSection(id);

            var cell = new Panel();
            cell.Children.Add(item);
            cell.Children.Add(badge);

            // A 7-pixel gap column goes before every section except the first, so 3 sections give
            // the columns star, 7, star, 7, star, with the cells in columns 0, 2 and 4.
            if (SectionRow.ColumnDefinitions.Count > 0)
                SectionRow.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(7)));
            SectionRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Grid.SetColumn(cell, SectionRow.ColumnDefinitions.Count - 1);
            SectionRow.Children.Add(cell);
        }

        MarkSection();
        ShowCounts();
    }

    void MarkSection()
    {
        foreach (var cell in SectionRow.Children.OfType<Panel>())
        {
            var item = cell.Children.OfType<ToggleButton>().FirstOrDefault();
            if (item is not null)
                item.IsChecked = (string?)item.Tag == _settings.Section;
        }
    }

    // Значок и достоверность — два сигнала вместе.
    void SetBadge(string id, string text, string kind)
    {
        if (!_badges.TryGetValue(id, out var pair))
            return;
        // Empty text hides the badge; kind turns on one of the five style classes and turns off
        // the rest, so an unknown kind leaves none of them set.
        pair.Border.IsVisible = text.Length > 0;
        pair.Label.Text = text;
        foreach (var k in new[] { "ok", "mod", "bad", "info", "vi" })
            pair.Border.Classes.Set(k, k == kind);
    }

    /// <summary>
    /// Any open sheet is closed first, the choice is saved, and the page is rebuilt before its
    /// update starts, which is not awaited.
    /// </summary>
    void SelectSection(string id)
    {
        if (_sheet.Length > 0)
            ToggleSheet(_sheet);
        _settings.Section = id;
        _settings.Save();
        ShowSection();
        _ = UpdateSection();
    }

    // Показывается только выбранное; остальное спрятано целиком.
    void ShowSection()
    {
        MarkSection();
        // Keyboard bindings and starters belong to the page being replaced; only the marked commit
        // is kept across sections.
        _keys.Clear();
        _ctrlEnter = null;
        _starters.Clear();
        if (_markedCommit is not null) _starters.Add(_markedCommit);
        PageHost.Children.Clear();
        PageNote.IsVisible = false;

        // While the canon is not loaded, the page area stays empty.
        if (!Canon.Loaded)
            return;

        // Any section id not listed here falls back to the changes page.
        Control page = _settings.Section switch
        {
            "history" => BuildHistory(),
            "branches" => BuildBranches(),
            "sync" => BuildSync(),
            "mirror" => BuildMirror(),
            "projects" => BuildProjects(),
            "service" => BuildService(),
            _ => BuildChanges(),
        };
        PageHost.Children.Add(page);

        var label = SectionList.First(s => s.Id == _settings.Section).Title;
        CrumbText.Text = Upper(Lang.T(label)) + (_project is null ? "" : " · " + _project.Name);
        Lang.Walk(PageHost);
        ApplyBusy();
    }

    /// <summary>
    /// Uses the same mapping and fallback as ShowSection, so the update always matches the page
    /// that was built.
    /// </summary>
    Task UpdateSection() => _settings.Section switch
    {
        "history" => UpdateHistory(),
        "branches" => UpdateBranches(),
        "sync" => UpdateSync(),
        "mirror" => UpdateMirror(),
        "projects" => UpdateProjects(),
        "service" => UpdateService(),
        _ => UpdateChanges(),
    };
}
