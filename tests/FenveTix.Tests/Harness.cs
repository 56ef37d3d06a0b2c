/*
 * Sets up one headless Avalonia application for the whole test assembly. It copies the stub
 * runtime and system_core folders and one config file into a temporary root for this process,
 * points BRITEREL_ROOT at it, and puts stubs/bin first on PATH. Tests open the real main window
 * with Open, drive it through automation ids or named controls, and poll with Until until the
 * status, log or lists settle. AskDialog windows are queued as they open, and Answer takes them in
 * that order. Git and Door start external processes against the same root, so tests can set up
 * repositories and check results outside the window.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using FenveTix.Controls;
using FenveTix.Views;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(FenveTix.Tests.Harness))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenveTix.Tests;

/// <summary>
/// The window as the program joins it, headless, against a temporary copy of the stub program
/// folder (BRITEREL_ROOT) with stubs/bin first on PATH.
/// </summary>
public static class Harness
{
	/// <summary>
	/// Found once, by walking up from the test binaries; everything copied into Root is read from
	/// here.
	/// </summary>
	public static readonly string Repo = FindRepo();
	/// <summary>
	/// The process id suffix keeps separate test processes apart; within one process the folder is
	/// wiped and refilled at start-up.
	/// </summary>
	public static readonly string Root = Path.Combine(Path.GetTempPath(), "fenvetix-tests-" + Environment.ProcessId);

	/// <summary>
	/// Dialogs in the order they opened, filled by the class handler in BuildAvaloniaApp and
	/// emptied by Answer; a dialog nobody answers stays at the front and is taken by the next
	/// Answer call.
	/// </summary>
	static readonly List<AskDialog> Asked = [];

	/// <summary>
	/// Runs before any test, through the assembly attribute; environment variables set here are
	/// inherited by every process the window and the helpers start.
	/// </summary>
	public static AppBuilder BuildAvaloniaApp()
	{
		// A class handler catches AskDialogs opened by any window without touching the window's
		// code.
		Window.WindowOpenedEvent.AddClassHandler<AskDialog>((dialog, _) => Asked.Add(dialog));
		// Removing an existing folder first means a rerun under the same process id starts from
		// fresh copies.
		if (Directory.Exists(Root)) Directory.Delete(Root, true);
		// __pycache__ entries are skipped, so only the stub sources themselves are copied.
		foreach (var part in new[] { "runtime", "system_core" })
			foreach (var file in Directory.GetFiles(Path.Combine(Repo, "stubs/root", part)).Where(f => !f.Contains("__pycache__")))
				Copy(file, Path.Combine(Root, part, Path.GetFileName(file)));
		Copy(Path.Combine(Repo, "stubs/root/config/projection_profiles.json"), Path.Combine(Root, "config/projection_profiles.json"));
		Environment.SetEnvironmentVariable("BRITEREL_ROOT", Root);
		// stubs/bin goes first, so its programs are found before any program of the same name
		// elsewhere on PATH.
		Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs/bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
		// A fixed git identity and no system-wide config let commits succeed in the temporary
		// repositories and behave the same on every machine.
		foreach (var (key, value) in new[] { ("GIT_AUTHOR_NAME", "Test"), ("GIT_AUTHOR_EMAIL", "test@example.org"),
			("GIT_COMMITTER_NAME", "Test"), ("GIT_COMMITTER_EMAIL", "test@example.org"), ("GIT_CONFIG_NOSYSTEM", "1") })
			Environment.SetEnvironmentVariable(key, value);
		// With headless drawing off, rendering goes through Skia, which UseSkia adds.
		return Program.BuildAvaloniaApp().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
	}

	/// <summary>
	/// Creates the target folder as needed and copies the Unix mode bits, so copied scripts stay
	/// executable.
	/// </summary>
	static void Copy(string from, string to)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(to)!);
		File.Copy(from, to, true);
		if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(to, File.GetUnixFileMode(from));
	}

	static string FindRepo()
	{
		// The solution file marks the repository top; the walk goes up one folder at a time.
		var dir = AppContext.BaseDirectory;
		while (!File.Exists(Path.Combine(dir, "FenveTix.slnx"))) dir = Path.GetDirectoryName(dir)!;
		return dir;
	}

	/// <summary>Opens the window in Russian (or the given language) and waits for its start-up.</summary>
	public static async Task<MainWindow> Open(string lang = "ru")
	{
		// Written next to the test binaries before the window is constructed, so each Open starts
		// in the requested language.
		File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "window_settings.json"), $"{{\"Lang\":\"{lang}\"}}");
		var window = new MainWindow { Width = 1500, Height = 900 };
		window.Show();
		// Start-up is over once the status begins with the Russian or English ready word, or once
		// a run has begun and shows the stop button; Idle then waits for that run to end.
		await Until(() => Status(window).StartsWith("Готово") || Status(window).StartsWith("Done") || Running(window) != "", 60000);
		await Idle(window);
		return window;
	}

	/// <summary>Waits until no run is going and the last output has arrived.</summary>
	public static async Task Idle(Window window, int ms = 60000)
	{
		// The visible stop button is taken as the sign that a command is running.
		await Until(() => !window.FindControl<Button>("StopButton")!.IsVisible, ms);
		// A short pause lets the last output lines reach the log after the button hides.
		await Task.Delay(150);
	}

	static string Running(Window w) => w.FindControl<Button>("StopButton")!.IsVisible ? "run" : "";

	public static string Status(Window w) => w.FindControl<TextBlock>("StatusText")!.Text ?? "";

	/// <summary>The terminal's text as shown.</summary>
	public static string Log(Window w) => string.Join("\n", w.FindControl<StackPanel>("LogPages")!.Children.OfType<LogPage>()
		.Select(p => p.Inlines is null ? p.Text ?? "" : string.Concat(p.Inlines.OfType<Run>().Select(r => r.Text))));

	/// <summary>
	/// Both trees are searched, so a control present in only one of them is still found; the first
	/// match by automation id wins, and no match throws.
	/// </summary>
	public static T Find<T>(Window w, string id) where T : Control =>
		w.GetVisualDescendants().Concat(w.GetLogicalDescendants()).OfType<T>()
			.FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == id)
		?? throw new InvalidOperationException("no control " + id);

	/// <summary>Presses the button with this automation id.</summary>
	public static void Press(Window w, string id) => Find<Button>(w, id).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

	/// <summary>Answers the next question the window asks: yes (typing the word first, if given) or cancel.</summary>
	public static async Task Answer(bool yes, string typed = "")
	{
		// Takes the oldest captured dialog, not the newest, so answers line up with the order in
		// which the window asked.
		await Until(() => Asked.Count > 0);
		var dialog = Asked[0];
		Asked.RemoveAt(0);
		// With an empty word the dialog is answered as it stands.
		if (typed.Length > 0)
		{
			dialog.GetLogicalDescendants().OfType<TextBox>().First(b => b.Name == "AskTyped").Text = typed;
			await Task.Delay(100); // TextChanged comes a moment later
		}
		var button = dialog.GetLogicalDescendants().OfType<Button>().First(b => b.Name == (yes ? "AskYes" : "AskCancel"));
		// A disabled yes button means the typed word did not unlock it; the dialog is closed with
		// false before throwing, so it does not stay open for later tests.
		if (!button.IsEnabled) { dialog.Close(false); throw new InvalidOperationException("ДА is disabled"); }
		button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		// Gives the dialog time to close and the window time to react before the caller goes on.
		await Task.Delay(50);
	}

	/// <summary>
	/// Polls every 40 ms with awaits in between, so the UI keeps working between checks; with the
	/// default 30000 ms that is about 750 checks before TimeoutException.
	/// </summary>
	public static async Task Until(Func<bool> done, int ms = 30000)
	{
		var clock = Stopwatch.StartNew();
		while (!done())
		{
			if (clock.ElapsedMilliseconds > ms) throw new TimeoutException("condition not met in " + ms + " ms");
			await Task.Delay(40);
		}
	}

	/// <summary>
	/// Returns standard output followed by standard error, trimmed, so callers can compare directly
	/// with git's text and error messages appear in the same string.
	/// </summary>
	public static string Git(string folder, params string[] args)
	{
		var start = new ProcessStartInfo("git") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
		foreach (var a in args) start.ArgumentList.Add(a);
		using var p = Process.Start(start)!;
		var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
		p.WaitForExit();
		return output.Trim();
	}

	/// <summary>The door's replacement, called as the window calls it.</summary>
	public static string Door(params string[] args)
	{
		// Runs the copied stub hub_cli.py with python3; only standard output is returned.
		var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
		start.ArgumentList.Add(Path.Combine(Root, "system_core/hub_cli.py"));
		foreach (var a in args) start.ArgumentList.Add(a);
		using var p = Process.Start(start)!;
		var output = p.StandardOutput.ReadToEnd();
		p.WaitForExit();
		return output;
	}

	/// <summary>A new repository with one commit, registered and made the active project.</summary>
	public static string Project(string id = "demo")
	{
		// Six hex digits from a new Guid give each call its own folder under Root/work, even when
		// the id is the same.
		var folder = Path.Combine(Root, "work", id + "-" + Guid.NewGuid().ToString("N")[..6]);
		Directory.CreateDirectory(folder);
		// Naming the branch main keeps the commit and the registration below independent of git's
		// default branch setting.
		Git(folder, "init", "-q", "-b", "main");
		File.WriteAllText(Path.Combine(folder, "readme.txt"), "first\n");
		Git(folder, "add", ".");
		Git(folder, "commit", "-q", "-m", "first");
		Door("projects", "set", id, "--source", folder, "--branch", "main");
		Door("projects", "active", id);
		return folder;
	}
}
