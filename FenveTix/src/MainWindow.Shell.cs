using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using FenveTix.Core;
using System.Diagnostics;

namespace FenveTix;

public partial class MainWindow
{
    // This part is the shell: language and look, the status line, the log with its day file,
    // and the branches page.

    private void Wire()
    {
        LangRu.Click += (_, _) => SetLanguage("ru");
        LangEn.Click += (_, _) => SetLanguage("en");
        ThemeVault.Click += (_, _) => SetTheme("vault");
        ThemeDark.Click += (_, _) => SetTheme("dark");
        ThemeCode.Click += (_, _) => SetTheme("codedark");
        ThemeLight.Click += (_, _) => SetTheme("light");
        ExplainButton.Click += (_, _) => { _settings.Explain = ExplainButton.IsChecked == true; _settings.Save(); SetStatus(_settings.Explain ? "Под каждой командой - что она сделала и как её отменить." : "Пояснения под командами выключены."); };
        StopButton.Click += (_, _) => StopRun();
        CopyLogButton.Click += (_, _) => CopyLog();
        ClearLogButton.Click += (_, _) => ClearLog();
        WideLogButton.Click += (_, _) => ToggleWide();
        LogsButton.Click += (_, _) => OpenFolder(Paths.ProgramLogs);
        _clock.Tick += (_, _) => ShowClock();
        TitleButton.Click += (_, _) => ToggleSheet("about");
        SheetSettings.Click += (_, _) => ToggleSheet("settings");
        SheetAbout.Click += (_, _) => ToggleSheet("about");
        // Asking again for the sheet already open closes it.
        SheetClose.Click += (_, _) => ToggleSheet(_sheet);
        KeyDown += OnKey;
    }

    // Which language and which look are in use is two ToggleButtons that mean it - everything else
    // follows from there.
    private void MarkLanguage()
    {
        LangRu.IsChecked = Lang.Code == "ru";
        // Any code other than "ru" is shown as English.
        LangEn.IsChecked = Lang.Code != "ru";
    }

    private void SetLanguage(string code)
    {
        // Rebuilding happens only on a real change of language, but the buttons are marked every
        // time. This keeps a click on the active button from leaving it unchecked.
        if (Lang.Code != code)
        {
            Lang.Set(code);
            _settings.Lang = code;
            _settings.Save();
            BuildSections();
            BuildLegend();
            ShowTools();
            ShowProject();
            ShowSection();
            _ = UpdateSection();
            Lang.Walk(this);
            FillSheet();
        }
        MarkLanguage();
    }

    private void SetTheme(string look)
    {
        _settings.Look = look;
        _settings.Save();
        // The theme variant is applied first, and the view recolouring is posted after it, so the
        // views read the new colours.
        if (Application.Current is { } app) app.RequestedThemeVariant = App.Variant(look);
        Classes.Set("vault", look == "vault");
        MarkTheme();
        // Colours are read by the views, so after the switch they are read again - in the background,
        // behind what is already on screen.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => { Recolour(); ShowTools(); ShowSection(); _ = UpdateSection(); }, Avalonia.Threading.DispatcherPriority.Background);
        // FillSheet runs at once, before the posted recolour.
        FillSheet();
    }

    private void MarkTheme()
    {
        ThemeVault.IsChecked = _settings.Look == "vault";
        ThemeDark.IsChecked = _settings.Look == "dark";
        ThemeCode.IsChecked = _settings.Look == "codedark";
        ThemeLight.IsChecked = _settings.Look == "light";
        // Picking a theme closes the theme drop-down.
        ThemeButton.IsChecked = false;
    }

    // The titles are set in UPPERCASE, so that the set reads like signage - but in Turkish and
    // Azerbaijani i means another letter, so there is a culture to say so.
    private static string Upper(string text) => text.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
    private void SetStatus(string text) => StatusText.Text = Lang.T(text);

    // What a risk dot means. Written down once here, shown in the chosen language.
    private void BuildLegend()
    {
        RiskLegend.Children.Clear();
        foreach (var (risk, word) in new[] { ("read", "читает"), ("local", "меняет"), ("net", "сеть"), ("danger", "опасно") })
        {
            var dot = Ui.Ink(new Avalonia.Controls.Shapes.Ellipse { Classes = { "risk" } }, Avalonia.Controls.Shapes.Shape.FillProperty, Canon.RiskInk(risk));
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            row.Children.Add(dot);
            row.Children.Add(new TextBlock { Classes = { "arrowword" }, Text = Lang.T(word) });
            ToolTip.SetTip(row, Lang.T(Canon.RiskWords(risk)));
            RiskLegend.Children.Add(row);
        }
    }

    private void OpenFolder(string folder)
    {
        try { Directory.CreateDirectory(folder); Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { folder }, UseShellExecute = false }); }
        catch (Exception e) { SetStatus(Lang.F("Папка не открылась: {0}", e.Message)); }
    }

    // One batch of lines goes onto the log and onto the day file at once - then the pages that fell
    // off the top are taken away and, if the log was at its end, it is scrolled to the end again.
    private void AppendLines(IReadOnlyList<string> lines, bool told = false)
    {
        if (lines.Count == 0) return;
        // The log counts as being at its end within 40 pixels of the bottom. A scroll that is
        // already posted also counts, because the extent grows before that scroll has run.
        var atEnd = _scrollPosted || LogScroll.Offset.Y + LogScroll.Viewport.Height >= LogScroll.Extent.Height - 40;
        var pieces = new List<(string Text, Hue Kind)>[lines.Count];
        for (var i = 0; i < lines.Count; i++)
        {
            var text = lines[i];
            // Lines that are not told are coloured by their tone, and only they go to the day
            // file. Told lines carry ANSI codes, and the reader gives back the plain text in
            // `text`.
            if (!told)
            {
                pieces[i] = new List<(string, Hue)>();
                LogTone tone = LogTones.Of(text);
                // Section lines starting with "===== " and command lines are set bold as headings.
                bool heading = text.StartsWith("===== ", StringComparison.Ordinal) || tone == LogTone.Command;
                // An empty line adds no piece, but it still takes its place on the page as a bare
                // newline.
                if (text.Length > 0)
                    pieces[i].Add((text, new Hue(LogTones.Key(tone), null, heading)));
            }
            else
            {
                pieces[i] = _ansi.Read(lines[i], out text);
            }
            _logAll.Append(text).Append("\r\n");
        }
        // The day file gets the lines as they came, so each embedded '\n' becomes its own stamped
        // line there.
        if (!told) KeepLines(lines);
        // The whole terminal. The screenful is cut below, the journal is not.
        if (_logAll.Length > LogAllLimit)
        {
            // Once the whole-terminal text passes LogAllLimit, it is cut back to about the last
            // 4,000,000 characters. The cut then moves forward to the next line start, so the text
            // kept always begins on a whole line and the clipboard never gets half a line.
            var drop = _logAll.Length - 4000000; while (drop < _logAll.Length && _logAll[drop - 1] != '\n') drop++; _logAll.Remove(0, drop);
        }
        // Only the last LogLimit lines of one batch reach the screen. For example, with LogLimit
        // 5000, a batch of 7000 lines starts at index 2000, while the whole text and the day file
        // still get all 7000.
        var from = Math.Max(0, lines.Count - LogLimit);
        _logShown += lines.Count - from;
        var pages = LogPages.Children;
        while (from < lines.Count)
        {
            if (_pageLines.Count == 0 || _pageLines[^1] >= PageLines) { pages.Add(new FenveTix.Controls.LogPage { TextWrapping = TextWrapping.Wrap }); _pageLines.Add(0); _pageRuns.Add(0); }
            var linesOnPage = _pageLines[^1];
            var count = Math.Min(PageLines - linesOnPage, lines.Count - from);
            var added = new List<Inline>();
            var run = new System.Text.StringBuilder();
            var kind = new Hue("LogPlain");
            void Close()
            {
                if (run.Length == 0) return;
                var part = new Run(run.ToString()) { Foreground = Ansi.Brush(kind) };
                if (kind.Bold) part.FontWeight = FontWeight.Bold;
                if (kind.Underline) part.TextDecorations = TextDecorations.Underline;
                added.Add(part);
                _logRuns.Add((part, kind));
                run.Clear();
            }
            for (var j = 0; j < count; j++)
            {
                // A page's lines share one text run, so a newline goes before every line except
                // the first on the page. This also holds when a batch carries on a page started
                // earlier.
                if (linesOnPage + j > 0) run.Append('\n');
                foreach (var (text, shade) in pieces[from + j])
                {
                    // Neighbouring pieces with the same hue are merged into one Run, so only a
                    // change of hue starts a new inline.
                    if (shade != kind) Close();
                    kind = shade;
                    run.Append(text);
                }
            }
            Close();
            (((FenveTix.Controls.LogPage)pages[^1]).Inlines ??= new InlineCollection()).AddRange(added);
            _pageLines[^1] = linesOnPage + count;
            _pageRuns[^1] += added.Count;
            from += count;
        }
        // Whole pages are let go, not one line at a time.
        var droppedPages = 0;
        var runs = 0;
        // The loop always stops short of the newest page, so the page being written to is never
        // dropped. A page goes only when the lines after it still number at least LogLimit.
        while (droppedPages < _pageLines.Count - 1 && _logShown - _pageLines[droppedPages] >= LogLimit)
        {
            _logShown -= _pageLines[droppedPages];
            runs += _pageRuns[droppedPages++];
        }
        if (droppedPages > 0)
        {
            pages.RemoveRange(0, droppedPages);
            _pageLines.RemoveRange(0, droppedPages);
            _pageRuns.RemoveRange(0, droppedPages);
            // Runs are recorded in page order, so the runs of the dropped pages are the first ones
            // in _logRuns. Their summed count takes them off by position.
            _logRuns.RemoveRange(0, runs);
        }
        // Only one scroll to the end is queued at a time. It runs at background priority, after
        // layout has taken in the new pages.
        if (!atEnd || _scrollPosted) return;
        _scrollPosted = true;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _scrollPosted = false;
            LogScroll.ScrollToEnd();
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// The file name is worked out on every call, so lines written after midnight go to the next
    /// day's file.
    /// </summary>
    private static string DayLog => Path.Combine(Paths.Logs, $"gui-{DateTime.Now:yyyyMMdd}.log");

    // Every non-empty line also goes into the day file, with the time in front of it.
    private static void KeepLines(IReadOnlyList<string> lines)
    {
        // The whole batch shares one time stamp, taken when it is written.
        var stamp = DateTime.Now.ToString("HH:mm:ss");
        var text = new System.Text.StringBuilder();
        foreach (var raw in from l in lines from line in l.Split('\n') select line.TrimEnd('\r'))
            if (raw.Length > 0) text.Append(stamp).Append("  ").Append(raw).Append("\r\n");
        if (text.Length == 0) return;
        // Failing to write the day file is ignored, so the on-screen log keeps working without it.
        try { Directory.CreateDirectory(Paths.Logs); File.AppendAllText(DayLog, text.ToString(), new System.Text.UTF8Encoding(false)); } catch { }
    }

    // Everything on screen goes at once. The ANSI reader keeps its state while a run is still going,
    // since more output will follow; when nothing is running it is reset too.
    private void ClearLog()
    {
        LogPages.Children.Clear();
        _pageLines.Clear();
        _pageRuns.Clear();
        _logRuns.Clear();
        _logAll.Clear();
        _logShown = 0;
        // A running command may still be in the middle of an ANSI sequence, so the reader's state
        // is kept then.
        if (!_runner.Running) _ansi.Reset();
    }

    // When the look changes, the runs that take their colour from the theme are repainted;
    // runs with a colour of their own keep it.
    private void Recolour()
    {
        // Only runs without a colour of their own follow the theme.
        foreach (var (run, kind) in _logRuns)
            if (kind.Own == null) run.Foreground = App.Ink(kind.Key);
    }

    // What stood in the log is set onto the clipboard.
    private async void CopyLog()
    {
        // Nothing is copied when the log is empty or there is no clipboard.
        if (_logAll.Length == 0 || Clipboard is not { } clipboard) return;
        try
        {
            await clipboard.SetTextAsync(_logAll.ToString());
            Views.Toast.Show(this, Lang.T("Терминал скопирован."));
        }
        catch (Exception e) { SetStatus(Lang.F("Буфер обмена не принял текст: {0}", e.Message)); }
    }

    // The log takes the whole middle and gives it back when pressed again.
    private void ToggleWide()
    {
        // The width from before going wide is kept, so it can be given back exactly afterwards.
        if (!_wide) _journalWidth = RightZone.Bounds.Width;
        _wide = !_wide;
        LeftZone.IsVisible = !_wide;
        Zones.ColumnDefinitions[0].Width = _wide ? new GridLength(0) : GridLength.Star;
        Zones.ColumnDefinitions[2].Width = _wide ? GridLength.Star : new GridLength(_journalWidth);
        if (WideLogButton.Content is Avalonia.Controls.Shapes.Path icon) icon.Data = Icons.Glyph(_wide ? "minimize-2" : "maximize-2");
    }

    private void SaveWindow()
    {
        // Size is stored only in the normal state, so a maximised size never becomes the saved
        // window size.
        if (WindowState == WindowState.Normal) { _settings.Width = Width; _settings.Height = Height; }
        // While the log is wide, the remembered width is saved instead of the stretched one.
        _settings.JournalWidth = Math.Round(_wide ? _journalWidth : RightZone.Bounds.Width);
        _settings.Save();
    }

    // Branches: the list, the card of the selected branch beside it and the operations below.
    private Avalonia.Controls.Control BuildBranches()
    {
        var view = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 0, 0, 10) };
        head.Children.Add(new TextBlock { Classes = { "pagetitle" }, Text = Upper(Lang.T("ВЕТКИ")) });
        var links = new StackPanel { Orientation = Orientation.Horizontal };
        links.Children.Add(OpCanon("branches", "git branch -vv", () => null, null, "quiet", true));
        links.Children.Add(OpCanon("stash_list", "git stash list", () => null, null, "quiet", true));
        Grid.SetColumn(links, 2);
        head.Children.Add(links);
        view.Children.Add(head);

        _underway = new Border { IsVisible = false, Margin = new Thickness(0, 0, 0, 10) };
        Grid.SetRow(_underway, 1);
        view.Children.Add(_underway);

        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*"), [Grid.RowProperty] = 2 };
        view.Children.Add(body);
        _branchList = Rows("branches");
        _branchList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<BranchRow>((row, _) => row == null ? new Panel() : BranchView(row), false);
        _branchList.SelectionChanged += (_, _) =>
        {
            // Here only the card at the side is filled - a switch runs on a double tap.
            if (_branchList.SelectedItem is not BranchRow row || row.Head.Length != 0) return;
            _branchPick = row.Kind + ":" + row.Name;
            ShowBranchCard(row);
        };
        _branchList.DoubleTapped += (_, _) =>
        {
            // A double tap switches only to a local branch that is not the current one.
            if (_branchList.SelectedItem is BranchRow row && row.Kind == "local" && !row.Current)
                RunCanon("switch", new() { ["branch"] = row.Name });
        };
        body.Children.Add(new Border { Classes = { "pane" }, Child = _branchList });

        // The selected branch, shown in full at the side.
        _branchCard = new StackPanel { Spacing = 10 };
        var card = new ScrollViewer { Content = _branchCard };
        Grid.SetColumn(card, 2);
        body.Children.Add(card);

        _newBranch = Grow(Field("имя новой ветки: feature/что-то", hint: "Имя ветки: латиница, цифры, дефисы, «/» для группы - feature/report, fix/encoding.", automationId: "branch_new"));
        _stashMessage = Grow(Field("что откладываете", hint: "Пара слов о правках, которые откладываются: по ним их потом узнают в списке.", automationId: "stash_message"));
        SetOps(
            _newBranch,
            OpCanon("switch_new", "создать и перейти", () => NewBranchValues(), "F7", "quiet"),
            OpCanon("switch_back", "назад", () => null),
            null,
            _stashMessage,
            OpCanon("stash_push", "отложить", () => StashValues()),
            OpCanon("stash_pop", "достать", () => null));
        // F7 takes the same path as the button, including the empty-name check.
        _keys[Key.F7] = () => RunCanon("switch_new", NewBranchValues());
        return view;
    }

    private Dictionary<string, object?>? NewBranchValues()
    {
        var value = (_newBranch?.Text ?? "").Trim();
        // A null result means there is nothing to run, and the status line says why.
        if (value.Length == 0) { SetStatus("Впишите имя новой ветки внизу."); return null; }
        return new() { ["new_branch"] = value };
    }

    private Dictionary<string, object?> StashValues()
    {
        var message = (_stashMessage?.Text ?? "").Trim();
        // With no message given, the stash gets a dated default label.
        return new() { ["message"] = message.Length > 0 ? message : Lang.T("отложено") + " " + DateTime.Now.ToString("dd.MM HH:mm") };
    }
}
