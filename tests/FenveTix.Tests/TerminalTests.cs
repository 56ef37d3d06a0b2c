/*
 * Tests the terminal pane and the pieces under it. Typed git, PowerShell and cmd lines run in the
 * project folder through a queue. Each is logged with a header, the command, an explanation and a
 * coloured verdict, and it can be stopped. Lines can be recalled with the arrow keys, pinned or
 * forgotten in the history flyout, and must be confirmed when they are destructive. Helpers are
 * also tested without a window: Ansi turns colour codes into Hue runs, TypedCommand splits lines
 * and rates git calls, LogTones classifies lines by their start, and the PowerShell host at
 * Paths.Ps runs on its own.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using FenveTix.Controls;
using FenveTix.Core;

namespace FenveTix.Tests;

public class TerminalTests
{
	/// <summary>Types a line into the command line of the given shell and sends it.</summary>
	static void Send(Window w, string shell, string line)
	{
		// The shell toggle is pressed first, then the box is filled and run is pressed, so the
		// line goes out under the chosen shell.
		Harness.Press(w, "command_shell_" + shell);
		Harness.Find<TextBox>(w, "command_box").Text = line;
		Harness.Press(w, "command_run");
	}

	/// <summary>
	/// KeyDown is raised straight on the command box, carrying only the key with no modifiers.
	/// </summary>
	static void Key(Window w, Key key) => Harness.Find<TextBox>(w, "command_box")
		.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key });

	/// <summary>Types the word into the open question and answers yes once ДА has come alive.</summary>
	static IEnumerable<Run> Runs(Window w) => w.FindControl<StackPanel>("LogPages")!.Children.OfType<LogPage>()
		.SelectMany(p => p.Inlines?.OfType<Run>() ?? []);

	/// <summary>
	/// Resolves a theme key to its colour, so runs are compared by colour and not by brush
	/// instance.
	/// </summary>
	static Color Ink(string key) => ((ISolidColorBrush)App.Ink(key)).Color;

	/// <summary>
	/// Reads the log of everything the app asked to open. It is empty before anything has been
	/// opened.
	/// </summary>
	static string Opened => File.Exists(Path.Combine(Harness.Root, "logs/opened.log"))
		? File.ReadAllText(Path.Combine(Harness.Root, "logs/opened.log")) : "";

	[AvaloniaFact]
	public async Task Git_step_shows_header_command_explanation_colour_and_verdict()
	{
		var repo = Harness.Project();
		var w = await Harness.Open();
		Assert.Contains("$ git status", Harness.Log(w));
		// Opening the window runs git status by itself. Its verdict line ends with an HH:MM time.
		Assert.Matches(@"===== OK: git status · \d\d:\d\d =====", Harness.Log(w));
		Assert.StartsWith("Готово: git status", Harness.Status(w));
		var hash = Harness.Git(repo, "rev-parse", "--short", "HEAD");
		Send(w, "git", "log --oneline -3");
		await Harness.Idle(w);
		var log = Harness.Log(w);
		// A typed line's header names the shell and the typed-line origin.
		Assert.Contains("===== git · строка · ", log);
		Assert.Contains("$ git log --oneline -3", log);
		// The explanation line starts with "  ↳ ". It does not follow the typed arguments: -3 gets
		// the same text.
		Assert.Contains("  ↳ Последние 40 коммитов графом.", log);
		// git paints the hash yellow: the run takes the theme's colour for it.
		Assert.Contains(Runs(w), r => r.Text!.Contains(hash) && ((ISolidColorBrush)r.Foreground!).Color == Ink("LogWarn"));
		// The verdict run is painted with the theme's LogGood colour.
		Assert.Contains(Runs(w), r => r.Text!.StartsWith("===== OK: git · строка") && ((ISolidColorBrush)r.Foreground!).Color == Ink("LogGood"));
		w.Close();
	}

	[AvaloniaFact]
	public async Task Stop_ends_the_process_tree_and_drops_the_queue()
	{
		var repo = Harness.Project();
		var w = await Harness.Open();
		// The touch waits 3 s after sleep. If stopping left any child process alive, late.txt
		// would appear afterwards.
		Send(w, "cmd", "sleep 3 && touch late.txt");
		await Harness.Until(() => w.FindControl<Button>("StopButton")!.IsVisible);
		Send(w, "cmd", "touch queued.txt");
		// A line sent while another runs is queued, and the status shows the queue count.
		Assert.Contains("в очереди (1)", Harness.Status(w));
		w.FindControl<Button>("StopButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		await Harness.Idle(w);
		// The STOPPED verdict carries the shell label in capitals, and the status starts with it
		// too.
		Assert.Matches(@"===== STOPPED: CMD · строка · \d\d:\d\d =====", Harness.Log(w));
		Assert.StartsWith("Остановлено: CMD", Harness.Status(w));
		// The wait outlasts the 3 s sleep. Neither the killed chain nor the dropped queued line
		// may have written its file.
		await Task.Delay(3500);
		Assert.False(File.Exists(Path.Combine(repo, "late.txt")));
		Assert.False(File.Exists(Path.Combine(repo, "queued.txt")));
		w.Close();
	}

	[AvaloniaFact]
	public async Task Copy_clear_wide_logs_button_and_day_file()
	{
		Harness.Project();
		var w = await Harness.Open();
		var text = Harness.Log(w);
		w.FindControl<Button>("CopyLogButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		// The copy goes to the clipboard asynchronously, so there is a short pause before reading
		// it back.
		await Task.Delay(200);
		var copied = await w.Clipboard!.TryGetTextAsync() ?? "";
		Assert.Contains("$ git status", copied);
		Assert.Contains("===== OK: git status", copied);
		w.FindControl<Button>("ClearLogButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		Assert.Equal("", Harness.Log(w));
		var left = w.FindControl<Grid>("LeftZone")!;
		// WideLogButton toggles the left zone: hidden on the first click, shown again on the
		// second.
		w.FindControl<Button>("WideLogButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		Assert.False(left.IsVisible);
		w.FindControl<Button>("WideLogButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		Assert.True(left.IsVisible);
		w.FindControl<Button>("LogsButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		// The logs button asks to open the logs folder, which shows up in the opened log.
		await Harness.Until(() => Opened.Contains("explorer.exe " + Path.Combine(Harness.Root, "logs")));
		// Each day's terminal text is also written to gui-yyyyMMdd.log, with an HH:mm:ss time and
		// two spaces before each command.
		var day = File.ReadAllText(Path.Combine(Harness.Root, "logs", $"gui-{DateTime.Now:yyyyMMdd}.log"));
		Assert.Matches(@"\d\d:\d\d:\d\d  \$ git status", day);
		w.Close();
	}

	[AvaloniaFact]
	public async Task Git_shell_runs_in_the_repository_recalls_queues_and_asks_for_reset()
	{
		var repo = Harness.Project();
		File.WriteAllText(Path.Combine(repo, "b.txt"), "b\n");
		Harness.Git(repo, "add", ".");
		// The second commit gives the log output a message, "second", whose position shows the run
		// order.
		Harness.Git(repo, "commit", "-q", "-m", "second");
		var w = await Harness.Open();
		var box = Harness.Find<TextBox>(w, "command_box");
		Send(w, "git", "log --oneline -3");
		Send(w, "git", "rev-parse --show-toplevel");
		Assert.Contains("в очереди (1)", Harness.Status(w));
		// Splitting on the typed-line verdict gives three pieces once both typed lines have
		// finished. The start-up git status verdict has a different wording and is not counted.
		await Harness.Until(() => Harness.Log(w).Split("===== OK: git · строка").Length == 3);
		var log = Harness.Log(w);
		// The queue keeps order: the first line's output appears before the second command's
		// header.
		Assert.True(log.IndexOf("second", StringComparison.Ordinal) < log.IndexOf("$ git rev-parse", StringComparison.Ordinal));
		// show-toplevel prints the repository path, which shows the git shell runs inside it.
		Assert.Contains(repo, log);
		// Up goes to older lines, Down back to what was typed.
		box.Text = "typed";
		// Up from freshly typed text gives the newest line, then older lines. Two Downs walk back
		// to the text that was typed before recalling.
		Key(w, Avalonia.Input.Key.Up);
		Assert.Equal("rev-parse --show-toplevel", box.Text);
		Key(w, Avalonia.Input.Key.Up);
		Assert.Equal("log --oneline -3", box.Text);
		Key(w, Avalonia.Input.Key.Down);
		Key(w, Avalonia.Input.Key.Down);
		Assert.Equal("typed", box.Text);
		// reset --hard asks for the typed word; "no" runs nothing.
		var head = Harness.Git(repo, "rev-parse", "HEAD");
		Send(w, "git", "reset --hard HEAD~1");
		// Declining the question runs nothing: HEAD is unchanged and no reset command is logged.
		await Harness.Answer(false);
		await Harness.Idle(w);
		Assert.Equal(head, Harness.Git(repo, "rev-parse", "HEAD"));
		Assert.DoesNotContain("$ git reset", Harness.Log(w));
		Send(w, "git", "reset --hard HEAD~1");
		// Confirming needs the word RESET typed in before saying yes.
		await Harness.Answer(true, "RESET");
		await Harness.Idle(w);
		Assert.NotEqual(head, Harness.Git(repo, "rev-parse", "HEAD"));
		Send(w, "git", "   ");
		// A line of only spaces is refused with a status message.
		Assert.Equal("Введите команду.", Harness.Status(w));
		w.Close();
	}

	[AvaloniaFact]
	public async Task Ps_and_cmd_shells_run_in_the_repository_and_ask_before_removing()
	{
		var repo = Harness.Project();
		Directory.CreateDirectory(Path.Combine(repo, "x"));
		var w = await Harness.Open();
		// Get-Location prints the repository path, and the greeting follows on the next line.
		Send(w, "ps", "Get-Location; \"привет\"");
		await Harness.Idle(w);
		Assert.Contains("===== OK: PS · строка", Harness.Log(w));
		Assert.Contains(repo + "\nпривет", Harness.Log(w));
		Send(w, "cmd", "echo hello && git status");
		await Harness.Idle(w);
		// In cmd, chained commands run in order, with git status output right after the echo.
		Assert.Contains("hello\nOn branch main", Harness.Log(w));
		Assert.Contains("===== OK: CMD · строка", Harness.Log(w));
		// Removal commands are asked about in cmd as well. Declining leaves the folder in place.
		Send(w, "cmd", "rm -r x");
		await Harness.Answer(false);
		await Harness.Idle(w);
		Assert.True(Directory.Exists(Path.Combine(repo, "x")));
		Send(w, "ps", "Remove-Item x -Recurse");
		// Remove-Item in PowerShell is confirmed with a plain yes, with no typed word, and the
		// folder goes.
		await Harness.Answer(true);
		await Harness.Idle(w);
		Assert.False(Directory.Exists(Path.Combine(repo, "x")));
		w.Close();
	}

	[AvaloniaFact]
	public async Task History_flyout_lists_pinned_first_takes_pins_and_forgets()
	{
		Harness.Project();
		var w = await Harness.Open();
		var first = "log -1 --format=%s";
		var second = "branch --show-current";
		Send(w, "git", first);
		await Harness.Idle(w);
		Send(w, "git", second);
		await Harness.Idle(w);
		var button = Harness.Find<Button>(w, "command_history");
		var flyout = (Flyout)button.Flyout!;
		flyout.ShowAt(button);
		await Harness.Until(() => flyout.IsOpen);
		var panel = (StackPanel)flyout.Content!;
		// The line texts are the "crumb" buttons, in the order the flyout shows them.
		List<string> Listed() => panel.GetLogicalDescendants().OfType<Button>().Where(b => b.Classes.Contains("crumb"))
			.Select(b => ((TextBlock)b.Content!).Text!).ToList();
		// Finds the grid row holding the line and returns its button in the given column. The
		// asserts below show column 0 pins, 1 puts the line into the box and 2 forgets it.
		Button Row(string line, int column) => panel.GetLogicalDescendants().OfType<Grid>()
			.First(g => g.Children.OfType<Button>().Any(b => b.Content is TextBlock t && t.Text == line))
			.Children.OfType<Button>().First(b => Grid.GetColumn(b) == column);
		// Before any pin, the newer line is listed above the older one.
		Assert.True(Listed().IndexOf(second) < Listed().IndexOf(first));
		// Pinning moves the older line to the top.
		Row(first, 0).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		Assert.Equal(first, Listed()[0]);
		Row(second, 2).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		Assert.DoesNotContain(second, Listed());
		// The history is saved to runtime/terminal_commands.json, which keeps the pinned line and
		// drops the forgotten one.
		var stored = File.ReadAllText(Path.Combine(Harness.Root, "runtime/terminal_commands.json"));
		Assert.Contains(first, stored);
		Assert.DoesNotContain(second, stored);
		Row(first, 1).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		Assert.Equal(first, Harness.Find<TextBox>(w, "command_box").Text);
		Row(first, 0).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		w.Close();
	}

	[AvaloniaFact]
	public async Task Closing_while_running_asks_stops_and_closes_and_gui_errors_reach_the_terminal()
	{
		var repo = Harness.Project();
		var w = await Harness.Open();
		// Guard.Install routes dispatcher exceptions to the terminal with a [GUI ERROR] prefix and
		// to gui-event-errors.log.
		Guard.Install();
		Dispatcher.UIThread.Post(() => throw new InvalidOperationException("сбой для проверки"));
		await Harness.Until(() => Harness.Log(w).Contains("[GUI ERROR] сбой для проверки"));
		Assert.Contains("сбой для проверки", File.ReadAllText(Path.Combine(Harness.Root, "logs/gui-event-errors.log")));
		var closed = false;
		w.Closed += (_, _) => closed = true;
		Send(w, "cmd", "sleep 3 && touch late.txt");
		await Harness.Until(() => w.FindControl<Button>("StopButton")!.IsVisible);
		// Closing while a step runs asks first. Declining keeps the window open, and confirming
		// stops the step, logs STOPPED and closes.
		w.Close();
		await Harness.Answer(false);
		Assert.False(closed);
		w.Close();
		await Harness.Answer(true);
		await Harness.Until(() => closed);
		Assert.Contains("===== STOPPED", Harness.Log(w));
		// Waiting past the 3 s sleep shows the child process was ended and never touched the file.
		await Task.Delay(3500);
		Assert.False(File.Exists(Path.Combine(repo, "late.txt")));
	}

	[Fact]
	public void Ps_host_alone_runs_a_command_and_without_arguments_is_a_prompt()
	{
		string Run(string input, params string[] args)
		{
			// The PowerShell host starts in Harness.Repo with stdin and stdout redirected, so the
			// prompt form can be fed lines.
			var start = new System.Diagnostics.ProcessStartInfo(Paths.Ps) { RedirectStandardOutput = true, RedirectStandardInput = true, WorkingDirectory = Harness.Repo };
			foreach (var a in args) start.ArgumentList.Add(a);
			using var p = System.Diagnostics.Process.Start(start)!;
			p.StandardInput.Write(input);
			// Closing stdin ends the input, so neither form waits for more.
			p.StandardInput.Close();
			var output = p.StandardOutput.ReadToEnd();
			Assert.True(p.WaitForExit(60000));
			return output;
		}
		Assert.NotEqual("", Paths.Ps);
		// With -Command, the host prints only the result.
		Assert.Equal("4", Run("", "-NoLogo", "-NoProfile", "-Command", "2+2").Trim());
		// Without arguments, the host acts as a prompt: it shows "PS <folder>>", evaluates 6*7 and
		// leaves on exit.
		var prompt = Run("6*7\nexit\n", "-NoLogo", "-NoProfile");
		Assert.Contains("PS " + Harness.Repo + ">", prompt);
		Assert.Contains("42", prompt);
	}

	[AvaloniaFact]
	public async Task A_failed_step_drops_the_rest_of_its_chain()
	{
		var repo = Harness.Project();
		// Both remotes point to folders that do not exist, so every push fails.
		Harness.Git(repo, "remote", "add", "one", Path.Combine(repo, "missing-one"));
		Harness.Git(repo, "remote", "add", "two", Path.Combine(repo, "missing-two"));
		var w = await Harness.Open();
		Harness.Press(w, "section_sync");
		await Harness.Idle(w);
		Harness.Press(w, "op_push_all");
		await Harness.Idle(w);
		var log = Harness.Log(w);
		Assert.Contains("===== FAILED: git push → one", log);
		// The failure of the push to one drops the push to two, which is never even logged.
		Assert.DoesNotContain("git push → two", log);
		Assert.EndsWith("ошибка - подробности в терминале.", Harness.Status(w));
		w.Close();
	}

	[Fact]
	public void Ansi_reads_colour_runs_keeps_them_across_lines_until_reset()
	{
		var ansi = new Ansi();
		// 31 gives LogBad and 0 resets to LogPlain. 1;4;32 gives LogGood with the bold and
		// underline flags set. The erase-line code \x1b[K leaves no text, so text holds only the
		// visible characters.
		var parts = ansi.Read("\x1b[31mred\x1b[0m plain \x1b[1;4;32mgreen\x1b[K", out var text);
		Assert.Equal("red plain green", text);
		Assert.Equal(new (string, Hue)[] { ("red", new Hue("LogBad")), (" plain ", new Hue("LogPlain")), ("green", new Hue("LogGood", null, true, true)) }, parts);
		// The colour carries into the next line, and a line without codes takes the line's tone.
		Assert.Equal(new Hue("LogGood", null, true, true), ansi.Read("more", out _)[0].Kind);
		// 22 and 24 clear bold and underline. 38;2;r;g;b sets the Hue's own colour while its key
		// stays LogPlain.
		Assert.Equal([("x", new Hue("LogPlain", Color.FromRgb(1, 2, 3)))], ansi.Read("\x1b[22;24;38;2;1;2;3mx", out _));
		// The 256-colour form 38;5;196 resolves to pure red as the Hue's own colour.
		Assert.Equal(Color.FromRgb(255, 0, 0), ansi.Read("\x1b[38;5;196mx", out _)[0].Kind.Own);
		// 39 clears the foreground, and the bright yellow 93 that follows maps to LogWarn.
		Assert.Equal("LogWarn", ansi.Read("\x1b[39;93mx", out _)[0].Kind.Key);
		// Reset drops the carried colour, so the next line falls back to its own tone: a leading
		// [ERR] makes it LogBad.
		ansi.Reset();
		Assert.Equal([("[ERR] broken", new Hue("LogBad"))], ansi.Read("[ERR] broken", out _));
		// An OSC sequence ended by BEL is removed from both the parts and the text.
		Assert.Equal([("title", new Hue("LogPlain"))], ansi.Read("\x1b]0;window\x07title", out text));
		Assert.Equal("title", text);
	}

	[Theory]
	[InlineData("git", "reset --hard HEAD~1", true, "reset_hard")]
	[InlineData("git", "git -C repo reset --soft HEAD~1", true, "reset_soft")]
	[InlineData("git", "reset HEAD~2", true, null)]
	[InlineData("git", "reset -- file.txt", false, null)]
	[InlineData("git", "commit --amend -m x", true, "amend")]
	[InlineData("git", "restore file.txt", true, "restore")]
	[InlineData("git", "restore --staged file.txt", false, null)]
	[InlineData("git", "restore -SW file.txt", true, "restore")]
	[InlineData("git", "checkout -- .", true, null)]
	[InlineData("git", "push -f origin main", true, null)]
	[InlineData("git", "push origin +main", true, null)]
	[InlineData("git", "push origin main", false, null)]
	[InlineData("git", "branch -d old", false, null)]
	[InlineData("git", "branch -d -f old", true, null)]
	[InlineData("git", "branch -D old", true, null)]
	[InlineData("git", "stash drop", true, null)]
	[InlineData("git", "rebase --continue", false, null)]
	[InlineData("git", "rebase -i HEAD~3", true, "rebase")]
	[InlineData("git", "clean -fd", true, null)]
	[InlineData("git", "clean -nd", false, null)]
	[InlineData("git", "rm --cached a", false, null)]
	[InlineData("cmd", "echo hi && git reset --hard", true, "reset_hard")]
	[InlineData("pwsh", "C:\\Git\\bin\\git.exe push --force", true, null)]
	[InlineData("cmd", "echo git reset --hard", false, null)]
	public void TypedCommand_verdicts(string shell, string line, bool destructive, string? reason)
	{
		// GitCalls pulls each git invocation out of the line for that shell, and Cost rates it.
		// The first destructive call decides. When none is destructive, FirstOrDefault gives the
		// default, whose Destructive is false and Reason null. echo git reset is no call at all, a
		// full path to git.exe still counts, and -C repo is skipped before the subcommand is read.
		var calls = TypedCommand.GitCalls(shell, line).Select(TypedCommand.Cost).ToList();
		var hit = calls.FirstOrDefault(c => c.Destructive);
		Assert.Equal(destructive, hit.Destructive);
		Assert.Equal(reason, hit.Reason);
	}

	[Fact]
	public void TypedCommand_splits_quotes_and_git_calls()
	{
		// Quotes group words, and an empty quoted pair survives as an empty argument.
		Assert.Equal(["commit", "-m", "two words", ""], TypedCommand.Split("commit -m \"two words\" \"\""));
		// Quotes in the middle of a word join the pieces into one argument.
		Assert.Equal(["ab cd"], TypedCommand.Split("a\"b c\"d"));
		Assert.Equal([["git", "status"]], TypedCommand.GitCalls("git", "status"));
		// In cmd, &&, ; and | each start a new call, giving three git calls here.
		Assert.Equal(3, TypedCommand.GitCalls("cmd", "git status && git log; dir | git diff").Count());
	}

	[Theory]
	[InlineData("===== OK: git status · 00:01 =====", LogTone.Good, "LogGood")]
	[InlineData("===== FAILED: git push · 00:01 · exit 1 =====", LogTone.Bad, "LogBad")]
	[InlineData("===== STOPPED: CMD · 00:01 =====", LogTone.Warn, "LogWarn")]
	[InlineData("===== git status · ИСХОДНИК =====", LogTone.Head, "LogHead")]
	[InlineData("$ git status", LogTone.Command, "TextMain")]
	[InlineData("› python hub_cli.py canon", LogTone.Command, "TextMain")]
	[InlineData("  ↳ Показывает ветку.", LogTone.Explain, "LogExplain")]
	[InlineData("[ERR] fatal: OK", LogTone.Bad, "LogBad")]
	[InlineData("[GUI ERROR] boom", LogTone.Bad, "LogBad")]
	[InlineData("[OK] done", LogTone.Good, "LogGood")]
	[InlineData("[GUI] остановлено", LogTone.Muted, "LogMuted")]
	[InlineData("   ", LogTone.Plain, "LogPlain")]
	[InlineData(" [ERR] indented", LogTone.Plain, "LogPlain")]
	public void LogTones_by_line_start(string line, LogTone tone, string key)
	{
		// Only the start of the line counts. A known tag beats later words, as in "[ERR] fatal:
		// OK", while a single leading space or a blank line gives Plain.
		Assert.Equal(tone, LogTones.Of(line));
		Assert.Equal(key, LogTones.Key(tone));
	}
}
