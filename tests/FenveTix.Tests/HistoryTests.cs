/*
 * Exercises the history and branches sections of the main window end to end, headless, and then
 * the parsers, graph layout and command templates behind them. The UI tests build a repository
 * either from the stub lab or with Harness.Project and plain git, open the window at a section,
 * and act through automation ids, keys, tooltips and the shared dialog queue. They then check both
 * what the window lists and the repository state as read back with git. Row types and some window
 * fields aren't accessible here, so reflection reads them by name, and a renamed member fails at
 * the lookup. The last tests call ParseLog, GraphLayout, Git's parsers and Canon directly with
 * hand-built input.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Avalonia.Headless.XUnit;
using FenveTix.Core;
using FenveTix.Views;

namespace FenveTix.Tests;

public class HistoryTests
{
	/// <summary>The lab built anew and registered; the given repository made the active project.</summary>
	static string Lab(string id, string dir)
	{
		Harness.Door("lab", "create", "--replace", "--register");
		Harness.Door("projects", "active", id);
		// The lab repository's folder under the copied root, so the test can read and change it
		// with git.
		return Path.Combine(Harness.Root, "examples", "lab", dir);
	}

	static async Task<MainWindow> OpenAt(string section)
	{
		var w = await Harness.Open();
		// Idle after the section press lets any command the section starts finish before the test
		// looks.
		Harness.Press(w, "section_" + section);
		await Harness.Idle(w);
		return w;
	}

	/// <summary>
	/// Switches section without waiting; callers wait for whatever they need.
	/// </summary>
	static void Press(Window w, string section) =>
		Harness.Find<ToggleButton>(w, "section_" + section).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

	/// <summary>The rows of the commit list (the row type is private to the window).</summary>
	static List<(object Row, GitCommit Commit, GraphRow? Graph)> Commits(Window w) =>
		(Harness.Find<ListBox>(w, "commits").ItemsSource?.Cast<object>() ?? []).Select(r =>
			(r, (GitCommit)r.GetType().GetField("Commit")!.GetValue(r)!, (GraphRow?)r.GetType().GetField("Graph")!.GetValue(r))).ToList();

	/// <summary>Selects the commit and waits until its details are shown.</summary>
	static async Task Pick(Window w, string subject)
	{
		// The first row with that subject is chosen, so subjects should be unique in the list
		// being picked from.
		Harness.Find<ListBox>(w, "commits").SelectedItem = Commits(w).First(c => c.Commit.Subject == subject).Row;
		// The details panel is a private field of the window, read by reflection.
		var details = (StackPanel)typeof(MainWindow).GetField("_commitDetails", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w)!;
		// Details count as ready only when the second child holds this subject, so the wait can't
		// pass on the previous commit's details.
		await Harness.Until(() => details.Children.Count > 1 && details.Children[1] is TextBlock t && t.Text == subject);
	}

	/// <summary>
	/// Empty while no source is set, so polls like Count &gt; 0 keep waiting instead of throwing.
	/// </summary>
	static List<object> Branches(Window w) => Harness.Find<ListBox>(w, "branches").ItemsSource?.Cast<object>().ToList() ?? [];

	/// <summary>
	/// Reads a public field by name from a row whose type isn't visible here; a missing field
	/// throws.
	/// </summary>
	static T F<T>(object row, string name) => (T)row.GetType().GetField(name)!.GetValue(row)!;

	/// <summary>
	/// Group header rows show only in Head and have empty Kind and Name, as the row list in the
	/// branches test shows, so they never match here.
	/// </summary>
	static object Branch(Window w, string kind, string name) => Branches(w).First(r => F<string>(r, "Kind") == kind && F<string>(r, "Name") == name);

	/// <summary>
	/// All TextBlock texts joined by newlines, for contains-checks on what the window shows; a null
	/// text becomes an empty line.
	/// </summary>
	static string Texts(Window w) => string.Join("\n", w.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));

	/// <summary>
	/// Matches the exact tooltip string; First throws if no button has it.
	/// </summary>
	static Button Tipped(Window w, string tip) => w.GetVisualDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) as string == tip);

	/// <summary>
	/// The toast text is the first TextBlock inside a Border within a panel on the window's overlay
	/// layer; empty when nothing is showing.
	/// </summary>
	static string Toasted(Window w) => OverlayLayer.GetOverlayLayer(w)!.Children.OfType<Panel>().SelectMany(h => h.Children.OfType<Border>())
		.Select(b => (b.Child as TextBlock)?.Text).FirstOrDefault(t => t is not null) ?? "";

	static async Task Run(Window w, string id)
	{
		// Press and then Idle, so the command has finished before the caller checks its results.
		Harness.Press(w, id);
		await Harness.Idle(w);
	}

	static void Commit(string folder, string file, string text)
	{
		// The subject is the file name plus the trimmed text; for example ("a.txt", "a\n") gives
		// "a.txt: a", which the tests later pick by.
		File.WriteAllText(Path.Combine(folder, file), text);
		Harness.Git(folder, "add", ".");
		Harness.Git(folder, "commit", "-q", "-m", file + ": " + text.Trim());
	}

	[AvaloniaFact]
	public async Task Graph_of_all_branches_and_the_current_one_and_the_finder()
	{
		// The assertions rely on this lab's shape: six commits across all branches, five on the
		// current one, and a merge at HEAD on main.
		Lab("lab-03-branches", "03-branches");
		var w = await OpenAt("history");
		await Harness.Until(() => Commits(w).Count == 6);
		var head = Commits(w).Single(c => c.Graph!.Head);
		Assert.Contains("HEAD -> main", head.Commit.Refs);
		Assert.True(head.Graph!.Merge);
		// Pairs of lanes leaving the merge row: lane 0 continues down, and lane 1 opens for the
		// second parent.
		Assert.Equal([(0, 0), (0, 1)], head.Graph.Bottom);
		Assert.Contains(Commits(w), c => c.Graph!.Node == 1);
		await Harness.Until(() => Texts(w).Contains("HEAD → main") && Texts(w).Contains("feature/footer")); // rows come with the next layout

		// Only the current branch is shown after this, so the commit reachable only from
		// feature/footer drops out.
		w.GetLogicalDescendants().OfType<ToggleButton>().First(c => c.Content as string == "ТЕКУЩАЯ").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		await Harness.Until(() => Commits(w).Count == 5);
		Assert.DoesNotContain(Commits(w), c => c.Commit.Refs.Contains("feature/footer"));

		var find = Harness.Find<TextBox>(w, "history_find");
		find.Text = "меню";
		// Two commits match the search, and matching rows carry no graph data.
		await Harness.Until(() => Commits(w).Count == 2);
		Assert.All(Commits(w), c => Assert.Null(c.Graph));
		var hash = Commits(w)[1].Commit.Hash;
		// A six-character hash prefix also finds its commit, so the finder searches hashes as well
		// as subjects.
		find.Text = hash[..6];
		await Harness.Until(() => Commits(w).Count == 1);
		Assert.Equal(hash, Commits(w).Single().Commit.Hash);
		// This word is part of the lab's author name, so authors are searched as well; the count
		// is five because the current-branch filter is still on.
		find.Text = "Учебный";
		await Harness.Until(() => Commits(w).Count == 5);
		w.Close();
	}

	[AvaloniaFact]
	public async Task File_history_from_the_diff_panel_then_tags_and_reflog()
	{
		var folder = Lab("lab-07-tags", "07-tags");
		// The first tracked file and every commit that touched it, newest first, which the file
		// history must list exactly.
		var file = Harness.Git(folder, "ls-files").Split('\n')[0];
		var touched = Harness.Git(folder, "log", "--format=%H", "--", file).Split('\n');
		// Appending a line leaves the file changed, and the test then waits for the diff panel's
		// history button.
		File.AppendAllText(Path.Combine(folder, file), "more\n");
		var w = await Harness.Open();
		await Harness.Until(() => w.GetVisualDescendants().OfType<Button>().Any(b => ToolTip.GetTip(b) as string == "История этого файла: какие коммиты его меняли - раздел ИСТОРИЯ."));
		Tipped(w, "История этого файла: какие коммиты его меняли - раздел ИСТОРИЯ.").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		await Harness.Until(() => Commits(w).Count > 0);
		Assert.Equal(touched, Commits(w).Select(c => c.Commit.Hash));
		Assert.True(Harness.Find<ToggleButton>(w, "history_file").IsChecked);

		Harness.Find<ToggleButton>(w, "history_tags").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		// The tags view shows one row per tag, with Refs holding just that tag, in the order
		// asserted.
		await Harness.Until(() => Commits(w).Count == 3);
		Assert.Equal(["tag: v1.0.0", "tag: v0.2.0", "tag: v0.1.0"], Commits(w).Select(c => c.Commit.Refs));

		Harness.Find<ToggleButton>(w, "history_reflog").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		// The expected row count comes from git's own reflog for the same folder.
		var reflog = Harness.Git(folder, "reflog", "--format=%gd").Split('\n');
		await Harness.Until(() => Commits(w).Count == reflog.Length);
		// Reflog rows put the reflog selector first in Refs, followed by a separator.
		Assert.StartsWith("HEAD@{0} · ", Commits(w)[0].Commit.Refs);
		await Harness.Until(() => Texts(w).Contains(Commits(w)[0].Commit.Refs));
		w.Close();
	}

	[AvaloniaFact]
	public async Task Commit_details_show_author_parents_files_and_copy_the_hash()
	{
		var folder = Lab("lab-03-branches", "03-branches");
		var w = await OpenAt("history");
		await Harness.Until(() => Commits(w).Count == 6);
		// The merge is the only commit flagged Merge in this lab.
		var merge = Commits(w).Single(c => c.Graph!.Merge).Commit;
		await Pick(w, merge.Subject);
		var texts = Texts(w);
		Assert.Contains("Учебный Автор <lab@example.invalid>", texts);
		// Parents appear as seven-character short hashes joined by commas, followed by the merge
		// mark.
		Assert.Contains(string.Join(", ", merge.Parents.Select(p => p[..7])) + "  · слияние", texts);
		// The expected file list uses the first-parent diff; its line count must match the header,
		// and the first numstat field of the first line is the added-lines figure shown with a
		// plus.
		var files = Harness.Git(folder, "show", "--format=", "--numstat", "--diff-merges=first-parent", merge.Hash).Split('\n');
		Assert.Contains("ФАЙЛЫ КОММИТА · " + files.Length, texts);
		Assert.Contains("+" + files[0].Split('\t')[0], texts);

		// The copy button puts the full hash on the clipboard, while the toast names the short
		// one.
		Tipped(w, "Скопировать полный хэш коммита.").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		await Harness.Until(() => Toasted(w) is { Length: > 0 });
		Assert.Equal(merge.Hash, await w.Clipboard!.TryGetTextAsync());
		Assert.Equal("Хэш скопирован: " + merge.Short, Toasted(w));
		w.Close();
	}

	[AvaloniaFact]
	public async Task Show_log_reflog_branch_and_tag_here_revert_cherry_pick_and_resets()
	{
		var folder = Harness.Project();
		// main gets a.txt on top of first; side gets b.txt; switching back leaves HEAD at the
		// a.txt commit.
		Commit(folder, "a.txt", "a\n");
		Harness.Git(folder, "switch", "-q", "-c", "side");
		Commit(folder, "b.txt", "b\n");
		Harness.Git(folder, "switch", "-q", "main");
		var w = await OpenAt("history");
		await Harness.Until(() => Commits(w).Count == 3);
		await Pick(w, "a.txt: a");
		// HEAD is still the a.txt commit, so its hash is the one F3 must show.
		var a = Harness.Git(folder, "rev-parse", "HEAD");
		// F3 acts on the selected commit and must log git show --stat for it.
		w.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.F3 });
		await Harness.Idle(w);
		Assert.Contains("git show --stat " + a, Harness.Log(w));
		await Run(w, "op_log");
		await Run(w, "op_reflog");
		Assert.Contains("git log --oneline --graph", Harness.Log(w));
		Assert.Contains("git reflog -n 40", Harness.Log(w));

		// пустое имя: подсказка, ничего не идёт
		var before = Harness.Log(w);
		Harness.Press(w, "op_branch_at");
		await Harness.Idle(w);
		Assert.Equal(before, Harness.Log(w));
		Assert.NotEqual("Готово.", Harness.Status(w));
		await Pick(w, "first");
		// Branch and tag names come from the same ref box, so it is set before each command.
		Harness.Find<TextBox>(w, "history_ref").Text = "v0.1";
		await Run(w, "op_tag_at");
		Harness.Find<TextBox>(w, "history_ref").Text = "feature/old";
		await Run(w, "op_branch_at");
		// Both refs must resolve to the root commit, and cat-file reporting the type tag shows the
		// tag is annotated rather than lightweight.
		var first = Harness.Git(folder, "rev-list", "--max-parents=0", "HEAD");
		Assert.Equal((first, first, "tag"), (Harness.Git(folder, "rev-parse", "feature/old"), Harness.Git(folder, "rev-parse", "v0.1^{}"), Harness.Git(folder, "cat-file", "-t", "v0.1")));

		// Refs were added, not commits, so the list still has three rows.
		await Harness.Until(() => Commits(w).Count == 3);
		await Pick(w, "b.txt: b");
		// Cherry-picking side's b.txt commit makes it main's new tip.
		await Run(w, "op_cherry_pick");
		Assert.Equal("b.txt: b", Harness.Git(folder, "log", "-1", "--format=%s", "main"));
		await Harness.Until(() => Commits(w).Any(c => c.Graph!.Head && c.Commit.Subject == "b.txt: b"));
		await Pick(w, "a.txt: a");
		// Reverting the a.txt commit adds a commit that deletes a.txt, with git's default Revert
		// subject.
		await Run(w, "op_revert");
		Assert.Equal("Revert \"a.txt: a\"", Harness.Git(folder, "log", "-1", "--format=%s"));
		Assert.False(File.Exists(Path.Combine(folder, "a.txt")));

		await Harness.Until(() => Commits(w).Any(c => c.Graph!.Head && c.Commit.Subject.StartsWith("Revert")));
		await Pick(w, Commits(w).Single(c => c.Graph!.Head).Commit.Subject);
		// With the Revert row picked, the soft reset leaves b.txt's commit at HEAD and the
		// deletion of a.txt staged.
		await Run(w, "op_reset_soft");
		Assert.Equal("b.txt: b", Harness.Git(folder, "log", "-1", "--format=%s"));
		Assert.Contains("D  a.txt", Harness.Git(folder, "status", "--short"));

		await Pick(w, "first");
		Harness.Press(w, "op_reset_hard");
		// TextChanged приходит позже присвоения: слово вписывается здесь, а отвечает Harness
		await Harness.Until(() => w.OwnedWindows.OfType<AskDialog>().Any());
		var ask = w.OwnedWindows.OfType<AskDialog>().Single().GetLogicalDescendants().ToList();
		var (word, yes) = (ask.OfType<TextBox>().Single(b => b.Name == "AskTyped"), ask.OfType<Button>().Single(b => b.Name == "AskYes"));
		// A lower-case word must leave the yes button off, and HEAD must not have moved while the
		// dialog waits.
		word.Text = "reset";
		await Task.Delay(200);
		Assert.False(yes.IsEnabled);
		Assert.NotEqual(first, Harness.Git(folder, "rev-parse", "HEAD"));
		word.Text = "RESET";
		await Harness.Until(() => yes.IsEnabled);
		// Answer takes this same dialog from the shared queue; no word is passed because it is
		// already typed.
		await Harness.Answer(true);
		await Harness.Idle(w);
		Assert.Equal(first, Harness.Git(folder, "rev-parse", "HEAD"));
		// After a hard reset to first, nothing is left changed.
		Assert.Equal("", Harness.Git(folder, "status", "--short"));
		w.Close();
	}

	[AvaloniaFact]
	public async Task Branches_list_and_the_card_of_a_branch()
	{
		var folder = Harness.Project();
		// A bare repository inside the temporary root acts as the server for pushes and upstream
		// tracking.
		var bare = Path.Combine(Harness.Root, "work", "remote-" + Guid.NewGuid().ToString("N")[..6] + ".git");
		Directory.CreateDirectory(bare);
		Harness.Git(bare, "init", "-q", "--bare", "-b", "main");
		Harness.Git(folder, "remote", "add", "origin", bare);
		Harness.Git(folder, "push", "-q", "-u", "origin", "main");
		// done stays at the pushed main commit and so counts as merged; gone gets an upstream that
		// is then deleted on the server; ahead gets one commit that main lacks.
		Harness.Git(folder, "branch", "done");
		Harness.Git(folder, "switch", "-q", "-c", "gone");
		Harness.Git(folder, "push", "-q", "-u", "origin", "gone");
		Harness.Git(folder, "push", "-q", "origin", "--delete", "gone");
		Harness.Git(folder, "switch", "-q", "-c", "ahead");
		Commit(folder, "x.txt", "x\n");
		Harness.Git(folder, "switch", "-q", "main");
		// main gains an unpushed commit, so it is one ahead of origin/main; the tag and the stash
		// fill the tag and stash groups.
		Commit(folder, "m.txt", "m\n");
		Harness.Git(folder, "tag", "v1");
		File.WriteAllText(Path.Combine(folder, "m.txt"), "changed\n");
		Harness.Git(folder, "stash", "push", "-q", "-m", "half done");

		var w = await OpenAt("branches");
		await Harness.Until(() => Branches(w).Count > 0);
		// Each row becomes Head+Kind:Name, so header rows appear as their heading followed by a
		// bare colon.
		var rows = Branches(w).Select(r => F<string>(r, "Head") + F<string>(r, "Kind") + ":" + F<string>(r, "Name")).ToList();
		Assert.Equal(["ЛОКАЛЬНЫЕ:", "local:main", "local:ahead", "local:done", "local:gone", "НА СЕРВЕРЕ:", "remote:origin/main",
			"ТЕГИ:", "tag:v1", "ОТЛОЖЕНО (STASH):", "stash:stash@{0}"], rows);
		var main = Branch(w, "local", "main");
		Assert.True(F<bool>(main, "Current"));
		// The one unpushed commit is m.txt's.
		Assert.Equal((1, "→ origin/main"), (F<int>(main, "Ahead"), F<string>(main, "Line")));
		Assert.Equal("слита в текущую", F<string>(Branch(w, "local", "done"), "Note"));
		Assert.Equal("", F<string>(Branch(w, "local", "ahead"), "Note"));
		Assert.Equal("→ origin/gone (удалена на сервере)", F<string>(Branch(w, "local", "gone"), "Line"));
		Assert.StartsWith("On main: half done · ", F<string>(Branch(w, "stash", "stash@{0}"), "Line"));
		Assert.Contains("Коммитов только у вас: 1. Можно отправлять без слияния.", Texts(w));
		Assert.Contains(w.GetLogicalDescendants().OfType<Grid>(), g => ToolTip.GetTip(g) as string == "только здесь: 1 · только там: 0");

		// With ahead selected, compare runs a symmetric left-right log from HEAD to it.
		Harness.Find<ListBox>(w, "branches").SelectedItem = Branch(w, "local", "ahead");
		await Run(w, "op_compare");
		Assert.Contains("git log --oneline --left-right HEAD...ahead", Harness.Log(w));
		Harness.Press(w, "op_branch_delete");
		// The first delete is declined, so ahead is still there to be merged next.
		await Harness.Answer(false);
		await Harness.Idle(w);
		await Run(w, "op_merge");
		Assert.Contains("ahead", Harness.Git(folder, "branch", "--merged", "main"));
		await Harness.Until(() => F<string>(Branch(w, "local", "ahead"), "Note") == "слита в текущую");
		// The list has reloaded after the merge, so the row is looked up and selected again.
		Harness.Find<ListBox>(w, "branches").SelectedItem = Branch(w, "local", "ahead");
		Harness.Press(w, "op_branch_delete");
		await Harness.Answer(true);
		await Harness.Idle(w);
		Assert.Equal("", Harness.Git(folder, "branch", "--list", "ahead"));
		await Harness.Until(() => !Branches(w).Any(r => F<string>(r, "Name") == "ahead"));

		Harness.Find<ListBox>(w, "branches").SelectedItem = Branch(w, "local", "done");
		// Pushing with upstream leaves done tracking origin/done.
		await Run(w, "op_push_upstream");
		Assert.Equal("origin/done", Harness.Git(folder, "rev-parse", "--abbrev-ref", "done@{upstream}"));
		await Run(w, "op_switch");
		Assert.Equal("done", Harness.Git(folder, "branch", "--show-current"));
		w.Close();
	}

	[AvaloniaFact]
	public async Task New_branch_switch_back_stash_and_pop()
	{
		var folder = Harness.Project();
		var w = await OpenAt("branches");
		var before = Harness.Log(w);
		// With no name typed, the new-branch command runs nothing, and the log stays the same.
		Harness.Press(w, "op_switch_new");
		await Harness.Idle(w);
		Assert.Equal(before, Harness.Log(w));
		Harness.Find<TextBox>(w, "branch_new").Text = "feature/report";
		// F7 starts the new-branch command with the typed name and switches to that branch.
		w.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.F7 });
		await Harness.Idle(w);
		Assert.Equal("feature/report", Harness.Git(folder, "branch", "--show-current"));
		// Switching back returns to main, the branch used before.
		await Run(w, "op_switch_back");
		Assert.Equal("main", Harness.Git(folder, "branch", "--show-current"));

		// A changed readme gives the stash something to save; the message box text becomes the
		// stash message.
		File.WriteAllText(Path.Combine(folder, "readme.txt"), "draft\n");
		Harness.Find<TextBox>(w, "stash_message").Text = "черновик";
		await Run(w, "op_stash_push");
		Assert.Equal("stash@{0}: On main: черновик", Harness.Git(folder, "stash", "list"));
		Assert.Equal("first\n", File.ReadAllText(Path.Combine(folder, "readme.txt")));
		// Pop only once the list shows the stash row.
		await Harness.Until(() => Branches(w).Any(r => F<string>(r, "Kind") == "stash"));
		await Run(w, "op_stash_pop");
		Assert.Equal("", Harness.Git(folder, "stash", "list"));
		Assert.Equal("draft\n", File.ReadAllText(Path.Combine(folder, "readme.txt")));
		w.Close();
	}

	[AvaloniaFact]
	public async Task A_merge_stuck_on_a_conflict_shows_the_banner_and_abort_restores_the_branch()
	{
		var folder = Lab("lab-04-conflict", "04-conflict");
		// HEAD before the merge, which the abort must restore.
		var head = Harness.Git(folder, "rev-parse", "HEAD");
		var w = await OpenAt("branches");
		await Harness.Until(() => Branches(w).Count > 0);
		Harness.Find<ListBox>(w, "branches").SelectedItem = Branch(w, "local", "colour");
		await Run(w, "op_merge");
		// The banner is a private field; the local function reads it again on each poll.
		Border Banner() => (Border)typeof(MainWindow).GetField("_underway", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w)!;
		await Harness.Until(() => Banner().IsVisible);
		Assert.Contains("Идёт merge: конфликтов 1.", Texts(w));
		Assert.Contains("Идёт слияние, конфликтов: 1.", w.FindControl<TextBlock>("CoachText")!.Text);
		// The changes section refuses to commit while conflicts remain.
		Press(w, "changes");
		await Harness.Idle(w);
		Assert.Contains("Коммит подождёт: сначала конфликты - поправьте файлы с буквой U и F5.", Texts(w));

		Press(w, "branches");
		// IsEffectivelyVisible also needs the branches section, which holds the banner, to be
		// showing.
		await Harness.Until(() => Banner().IsVisible && Banner().IsEffectivelyVisible);
		// The banner's only button aborts the merge.
		Banner().GetLogicalDescendants().OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		await Harness.Idle(w);
		Assert.Equal((head, "", "main"), (Harness.Git(folder, "rev-parse", "HEAD"), Harness.Git(folder, "status", "--short"), Harness.Git(folder, "branch", "--show-current")));
		await Harness.Until(() => !Banner().IsVisible);
		w.Close();
	}

	// ----- правила, на которых стоят страницы -----

	[AvaloniaFact]
	public void ParseLog_splits_records_and_fields_and_keeps_a_bad_date()
	{
		var text = "h1\u001fp1 p2\u001fHEAD -> main, tag: v1\u001fAnn\u001fa@x\u001f60\u001fmerge, a | b\u001e\n"
			+ "p1\u001f\u001f\u001fBob\u001fb@x\u001fnot-a-date\u001ffirst\u001e\n";
		// ParseLog is private and static, so it is called by reflection.
		var own = typeof(MainWindow).GetMethod("ParseLog", BindingFlags.NonPublic | BindingFlags.Static)!;
		var log = (List<GitCommit>)own.Invoke(null, [text])!;
		Assert.Equal(2, log.Count);
		Assert.Equal(("h1", "p1|p2", "HEAD -> main, tag: v1", "Ann", "a@x", "merge, a | b"),
			(log[0].Hash, string.Join("|", log[0].Parents), log[0].Refs, log[0].Author, log[0].Mail, log[0].Subject));
		// The date field is Unix seconds, converted to local time.
		Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(60).LocalDateTime, log[0].When);
		// A bad date falls back to Unix time 0 instead of failing the record.
		Assert.Equal((0, "", DateTimeOffset.FromUnixTimeSeconds(0).LocalDateTime), (log[1].Parents.Length, log[1].Refs, log[1].When));
	}

	/// <summary>
	/// A commit with only a hash and parents, which is all the graph layout reads in this test.
	/// </summary>
	static GitCommit C(string hash, params string[] parents) => new() { Hash = hash, Parents = parents };

	[AvaloniaFact]
	public void GraphLayout_opens_a_lane_for_a_merge_and_reuses_a_freed_lane()
	{
		// после корня A дорожки 0 и 1 свободны, 2 ждёт Q; новая вершина T берёт свободную 0, а не новую 3
		var rows = GraphLayout.Lay([C("M", "A", "B"), C("S", "Q"), C("B", "A"), C("A"), C("T", "Q"), C("Q")], "M");
		Assert.Equal((0, true, true), (rows[0].Node, rows[0].Head, rows[0].Merge));
		Assert.Equal([(0, 0), (0, 1)], rows[0].Bottom);
		// S opens lane 2 because lanes 0 and 1 hold M's parents; B sits in lane 1; A, T and Q sit
		// in lane 0.
		Assert.Equal([2, 1, 0, 0, 0], rows.Skip(1).Select(r => r.Node));
		// At A, lanes 0 and 1 both end in A's node, and lane 2 passes through towards Q.
		Assert.Equal([(0, 0), (1, 0), (2, 2)], rows[3].Top);
		Assert.Equal([(2, 2)], rows[3].Bottom);
		Assert.Equal([(2, 2)], rows[4].Top);
		// T reuses the freed lane 0, so two lanes head for Q and the width is 3, covering lanes 0
		// to 2.
		Assert.Equal([(0, 0), (2, 2)], rows[4].Bottom);
		Assert.Equal((3, false), (rows[4].Width, rows[4].Head));
		// Q draws lane 2 into its own lane 0 and, as a root, sends nothing down.
		Assert.Equal([(0, 0), (2, 0)], rows[5].Top);
		Assert.Empty(rows[5].Bottom);
	}

	[AvaloniaFact]
	public async Task Refs_and_stash_parsers_read_kind_track_peeled_tag_and_stash_entries()
	{
		// Eight fields per ref, split as in ParseLog; the origin/HEAD record has to be dropped.
		var refs = Git.ParseRefs(
			"refs/heads/main\u001fmain\u001forigin/main\u001f[ahead 2, behind 13]\u001f60\u001fa1\u001f\u001fone\u001e\n"
			+ "refs/heads/old\u001fold\u001forigin/old\u001f[gone]\u001f60\u001fa2\u001f\u001ftwo\u001e\n"
			+ "refs/remotes/origin/HEAD\u001forigin\u001f\u001f\u001f60\u001fa1\u001f\u001fone\u001e\n"
			+ "refs/remotes/origin/main\u001forigin/main\u001f\u001f\u001f60\u001fa3\u001f\u001fthree\u001e\n"
			+ "refs/tags/v1\u001fv1\u001f\u001f\u001f60\u001ft0\u001fa1\u001frelease, v1\u001e\n");
		// Ahead and behind are read from the track text, so [ahead 2, behind 13] gives 2 and 13,
		// while [gone] gives zeros.
		Assert.Equal(["local:main:2:13", "local:old:0:0", "remote:origin/main:0:0", "tag:v1:0:0"], refs.Select(r => $"{r.Kind}:{r.Name}:{r.Ahead}:{r.Behind}"));
		// The tag's Hash is the peeled commit a1, not the tag object t0.
		Assert.Equal(("[gone]", "a1", "release, v1"), (refs[1].Track, refs[3].Hash, refs[3].Subject));

		var folder = Harness.Project("stash");
		// Messages containing ' | ' and ', ' check that the stash parser doesn't split subjects on
		// them; the last stash pushed becomes stash@{0}.
		foreach (var message in new[] { "one | two", "три, четыре" })
		{
			File.WriteAllText(Path.Combine(folder, "readme.txt"), message);
			Harness.Git(folder, "stash", "push", "-q", "-m", message);
		}
		var stashes = await Git.Stashes(folder);
		Assert.Equal([("stash@{0}", "On main: три, четыре"), ("stash@{1}", "On main: one | two")], stashes.Select(s => (s.Name, s.Subject)));
		// Dates close to now show the stash times were really parsed.
		Assert.All(stashes, s => Assert.True(DateTime.Now - s.When < TimeSpan.FromMinutes(5)));
	}

	[AvaloniaFact]
	public async Task Argv_throws_KeyError_for_a_missing_null_or_empty_value()
	{
		Assert.Equal("", await Canon.Load());
		var tag = Canon.Get("tag_at");
		// Each placeholder fills its own argv entry, in the template's order.
		Assert.Equal(["git", "tag", "-a", "v1", "-m", "v1", "abc"], tag.Argv(new() { ["tag"] = "v1", ["message"] = "v1", ["commit"] = "abc" }));
		// A missing key, a null and an empty string all count as absent, and each raises KeyError
		// naming commit.
		foreach (var values in new Dictionary<string, object?>[]
		{
			new() { ["tag"] = "v1", ["message"] = "v1" },
			new() { ["tag"] = "v1", ["message"] = "v1", ["commit"] = null },
			new() { ["tag"] = "v1", ["message"] = "v1", ["commit"] = "" },
		})
			Assert.Equal("commit", Assert.Throws<KeyError>(() => tag.Argv(values)).Key);
		// A list placeholder expands to one argv entry per item and keeps the spaces inside an
		// item; a list holding an empty string counts as missing.
		var list = Canon.All.First(e => e.Args.Contains("{paths}"));
		Assert.Equal("paths", Assert.Throws<KeyError>(() => list.Argv(new() { ["paths"] = new List<string> { "" } })).Key);
		Assert.Equal(["a b", "c"], list.Argv(new() { ["paths"] = new List<string> { "a b", "c" } }).TakeLast(2));
	}
}
