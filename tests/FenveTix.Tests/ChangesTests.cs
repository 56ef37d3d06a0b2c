/*
 * Headless UI tests of the changes page and the pure rules behind it. Each UI test builds a
 * temporary git repository through Harness, opens the main window, and drives it by raising
 * clicks, keys and text changes. It then checks two things: what the window shows, and what git
 * reports afterwards. File rows are read through reflection into a local record. Waits poll with
 * Harness.Until, because the window refreshes asynchronously. The status-parser test needs no
 * window and feeds NUL-separated porcelain v2 text to Git.ParseStatus directly.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using FenveTix.Core;
using FenveTix.Views;

namespace FenveTix.Tests;

/// <summary>
/// The UI tests are marked AvaloniaFact so they run on the headless Avalonia dispatcher. The parser
/// test is a plain Fact.
/// </summary>
public class ChangesTests
{
	// ===== помощники: строки панели файлов (FileRow закрыт - читаются его поля) =====

	record Row(string Key, string Path, string Group, char Letter, string Head, bool Out);

	/// <summary>
	/// Reads a public field by name. A missing field or a null value throws instead of yielding a
	/// default, which fails the test loudly.
	/// </summary>
	static T Field<T>(object o, string name) => (T)o.GetType().GetField(name)!.GetValue(o)!;

	/// <summary>
	/// Every helper below reads the file list again through this lookup instead of caching it.
	/// </summary>
	static ListBox Files(MainWindow w) => Harness.Find<ListBox>(w, "files");

	/// <summary>
	/// Takes a snapshot of the list at call time. After a refresh the rows must be read again,
	/// which is why waits call FileRows inside their lambdas.
	/// </summary>
	static List<Row> Rows(MainWindow w) => Files(w).ItemsSource!.Cast<object>().Select(o => new Row(Field<string>(o, "Key"),
		Field<string>(o, "Path"), Field<string>(o, "Group"), Field<char>(o, "Letter"), Field<string>(o, "Head"), Field<bool>(o, "Out"))).ToList();

	/// <summary>
	/// Group header rows carry a non-empty Head. File rows have an empty Head, so this keeps only
	/// files.
	/// </summary>
	static List<Row> FileRows(MainWindow w) => Rows(w).Where(r => r.Head.Length == 0).ToList();

	/// <summary>
	/// Picks the first file row with that path, and with the group too when one is given. When a
	/// path sits in two groups, as a file staged and then changed again does, leaving group empty
	/// picks whichever comes first. If nothing matches, First throws.
	/// </summary>
	static void Select(MainWindow w, string path, string group = "") => Files(w).SelectedItem = Files(w).ItemsSource!.Cast<object>()
		.First(o => Field<string>(o, "Path") == path && Field<string>(o, "Head").Length == 0 && (group.Length == 0 || Field<string>(o, "Group") == group));

	/// <summary>Щелчок по строке даёт ей фокус: клавиши от клавиатуры приходят к строке с фокусом.</summary>
	static void FocusRow(MainWindow w, string path) { Select(w, path); Files(w).ContainerFromItem(Files(w).SelectedItem!)!.Focus(); }

	/// <summary>
	/// Raises KeyDown straight on the given control, so no focus is needed. The KeyPressQwerty
	/// calls below go through real input and need the focused row.
	/// </summary>
	static void Key(Control c, Key key, KeyModifiers mods = KeyModifiers.None) =>
		c.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = mods });

	/// <summary>
	/// Joins the visual and logical descendants. Distinct removes the overlap, and a null Text
	/// becomes an empty string.
	/// </summary>
	static IEnumerable<string> Texts(Control c) =>
		c.GetVisualDescendants().Concat(c.GetLogicalDescendants()).OfType<TextBlock>().Select(t => t.Text ?? "").Distinct();

	/// <summary>
	/// Finds the file panel's summary by its two possible openings. If neither is on screen, First
	/// throws.
	/// </summary>
	static string PanelStatus(MainWindow w) => Texts(w).First(t => t.StartsWith("изменений:") || t.StartsWith("нет репозитория"));

	static string Coach(MainWindow w) => w.FindControl<TextBlock>("CoachText")!.Text ?? "";

	/// <summary>Вписывает текст в поле; TextChanged окно получает через диспетчер.</summary>
	static async Task Type(MainWindow w, string id, string text) { Harness.Find<TextBox>(w, id).Text = text; await Task.Delay(100); }

	/// <summary>
	/// Finds the mark button by the start of its tooltip, opens its MenuFlyout items, and clicks
	/// the item whose header matches exactly.
	/// </summary>
	static void Mask(MainWindow w, string item) => Click(((MenuFlyout)w.GetVisualDescendants().OfType<Button>()
		.First(b => (ToolTip.GetTip(b) as string ?? "").StartsWith("Отметить по выбору")).Flyout!).Items.OfType<MenuItem>().First(i => i.Header as string == item));

	/// <summary>
	/// MenuItem and Button have different click events, so the event to raise is chosen by the
	/// control's type.
	/// </summary>
	static void Click(Control c) => c.RaiseEvent(new RoutedEventArgs(c is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

	static void Toggle(MainWindow w, string content) =>
		Click(w.GetVisualDescendants().OfType<ToggleButton>().First(b => b.Content as string == content));

	/// <summary>
	/// The refresh button is found by its exact tooltip text.
	/// </summary>
	static void Refresh(MainWindow w) => Click(w.GetVisualDescendants().OfType<Button>()
		.First(b => ToolTip.GetTip(b) as string == "Перечитать состояние репозитория (без записи в терминал)."));

	/// <summary>
	/// Sets IsChecked directly, without a click, so the window sees only the property change.
	/// </summary>
	static void Tick(MainWindow w, string content, bool on) =>
		w.GetVisualDescendants().OfType<CheckBox>().First(c => c.Content as string == content).IsChecked = on;

	/// <summary>
	/// Waits for the dispatcher to go idle and then polls the condition. This lets the refresh that
	/// a command starts land before git or the rows are checked.
	/// </summary>
	static async Task Refreshed(MainWindow w, Func<bool> done) { await Harness.Idle(w); await Harness.Until(done); }

	static void Write(string folder, string file, string text)
	{
		// Creates parent folders first, so paths such as "docs/plan.md" can be written into a
		// fresh repository.
		Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file))!);
		File.WriteAllText(Path.Combine(folder, file), text);
	}

	/// <summary>Репозиторий с конфликтом слияния в c.txt: ours против theirs.</summary>
	static string Conflicted()
	{
		// Harness.Project gives a repository on branch main in which readme.txt holds "first\n",
		// as the restore test later relies on.
		var repo = Harness.Project();
		Write(repo, "c.txt", "base\n");
		Harness.Git(repo, "add", ".");
		Harness.Git(repo, "commit", "-q", "-m", "c");
		// Both sides then change the same line of c.txt from the common "base": "theirs" on the
		// branch other and "ours" on main.
		Harness.Git(repo, "switch", "-q", "-c", "other");
		Write(repo, "c.txt", "theirs\n");
		Harness.Git(repo, "commit", "-q", "-am", "theirs");
		Harness.Git(repo, "switch", "-q", "main");
		Write(repo, "c.txt", "ours\n");
		Harness.Git(repo, "commit", "-q", "-am", "ours");
		// This merge stops on the conflict, leaving c.txt unmerged, with markers in the working
		// tree.
		Harness.Git(repo, "merge", "other");
		return repo;
	}

	/// <summary>Репозиторий с конфликтом слияния (c.txt), изменённым, новым и положенным в индекс файлами.</summary>
	static string Mixed()
	{
		// On top of the conflict this gives five file rows: c.txt (U), staged.txt (A), readme.txt
		// (M), and the untracked notes.md and docs/plan.md (?).
		var repo = Conflicted();
		Write(repo, "readme.txt", "second\n");
		Write(repo, "notes.md", "new\n");
		Write(repo, "docs/plan.md", "plan\n");
		Write(repo, "staged.txt", "s\n");
		// Only staged.txt goes into the index. The other new files stay untracked.
		Harness.Git(repo, "add", "staged.txt");
		return repo;
	}

	// ===== задания =====

	[AvaloniaFact]
	public async Task Changes_by_stage_group_count_filter_and_mark()
	{
		Mixed();
		var w = await Harness.Open();
		// All five rows must arrive before anything is checked, since the first status read is
		// asynchronous.
		await Harness.Until(() => FileRows(w).Count == 5);
		// Superset allows extra rows, such as notes.md, beyond the four that are named.
		Assert.Superset(new HashSet<(string, string, char)> { ("conflict", "c.txt", 'U'), ("staged", "staged.txt", 'A'),
			("changed", "readme.txt", 'M'), ("new", "docs/plan.md", '?') }, FileRows(w).Select(r => (r.Group, r.Path, r.Letter)).ToHashSet());
		// The header of the new group ends with its count: 2, for notes.md and docs/plan.md.
		Assert.Contains(Rows(w), r => r.Head.StartsWith("НОВЫЕ") && r.Head.EndsWith("· 2"));
		// Joins the texts of all three stage buttons, so each summary can be found whichever
		// button shows it.
		var flow = string.Join("|", new[] { "all", "work", "index" }.SelectMany(id => Texts(Harness.Find<ToggleButton>(w, "stage_" + id))));
		Assert.Contains("1 - поправьте", flow);
		Assert.Contains("изменено 1 · новых 2", flow);
		Assert.Contains("файлов 1", flow);

		// The first click narrows the list to working-tree groups. A second click on the same
		// button brings all five rows back.
		Click(Harness.Find<ToggleButton>(w, "stage_work"));
		Assert.Equal(["changed", "new"], FileRows(w).Select(r => r.Group).Distinct());
		Click(Harness.Find<ToggleButton>(w, "stage_work"));
		Assert.Equal(5, FileRows(w).Count);

		// The quick filter matches "md" anywhere in the path. Order() makes the check independent
		// of the row order.
		await Type(w, "panel_quick", "md");
		Assert.Equal(["docs/plan.md", "notes.md"], FileRows(w).Select(r => r.Path).Order());
		await Type(w, "panel_quick", "");

		// Focus matters here: the real Space press reaches only the focused row, and a second
		// press removes the mark.
		FocusRow(w, "readme.txt");
		w.KeyPressQwerty(PhysicalKey.Space, RawInputModifiers.None);
		Assert.Contains("отмечено 1", PanelStatus(w));
		w.KeyPressQwerty(PhysicalKey.Space, RawInputModifiers.None);
		Assert.DoesNotContain("отмечено", PanelStatus(w));
		// Insert marks the row it is on and moves one down: the two new files.
		FocusRow(w, FileRows(w).First(r => r.Group == "new").Path);
		w.KeyPressQwerty(PhysicalKey.Insert, RawInputModifiers.None);
		w.KeyPressQwerty(PhysicalKey.Insert, RawInputModifiers.None);
		Assert.Contains("отмечено 2", PanelStatus(w));

		// Both .md files are already marked, so the *.md mask leaves the count at 2.
		Mask(w, "Отметить *.md");
		Assert.Contains("отмечено 2", PanelStatus(w));
		// Marking all changed files adds readme.txt, which gives 3.
		Mask(w, "Отметить все изменённые");
		Assert.Contains("отмечено 3", PanelStatus(w));
		w.Close();
	}

	[AvaloniaFact]
	public async Task All_files_enter_goes_in_backspace_up_file_opens_in_code()
	{
		var repo = Harness.Project();
		Write(repo, "docs/plan.md", "plan\n");
		Write(repo, "readme.txt", "second\n");
		var w = await Harness.Open();
		// The all-files view lists directories as "dir:" keys and files as "file:" keys.
		Click(Harness.Find<ToggleButton>(w, "panel_all"));
		await Harness.Until(() => FileRows(w).Any(r => r.Key == "dir:docs"));
		// The folder docs shows M, although its only file is shown as '?' once the folder is
		// opened.
		Assert.Contains(FileRows(w), r => r.Key == "dir:docs" && r.Letter == 'M');
		Assert.Contains(FileRows(w), r => r.Key == "file:readme.txt" && r.Letter == 'M');
		Select(w, "docs");
		// Enter on a folder opens it. The first row becomes "..", followed by the folder's files.
		Key(Files(w), Avalonia.Input.Key.Enter);
		Assert.Equal(["..", "docs/plan.md"], FileRows(w).Select(r => r.Path));
		Assert.Equal('?', FileRows(w)[1].Letter);
		Select(w, "docs/plan.md");
		Key(Files(w), Avalonia.Input.Key.Enter);
		// Opening a file is checked through a log under Harness.Root, which must come to name
		// plan.md.
		var log = Path.Combine(Harness.Root, "logs/opened.log");
		await Harness.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("plan.md"));
		// Backspace goes back up to the root listing, where readme.txt is visible again.
		Key(Files(w), Avalonia.Input.Key.Back);
		Assert.Contains(FileRows(w), r => r.Key == "file:readme.txt");
		Click(Harness.Find<ToggleButton>(w, "panel_changes"));
		w.Close();
	}

	[AvaloniaFact]
	public async Task Diff_modes_conflict_new_file_whole_binary_and_big_notes()
	{
		var repo = Conflicted();
		// readme.txt gets different index and working-tree versions. The diff against HEAD must
		// show "-- old" removed and "++ new" added, while the index-only diff stops at "staged
		// line".
		Write(repo, "readme.txt", "first\n-- old\nstaged line\n");
		Harness.Git(repo, "add", "readme.txt");
		Write(repo, "readme.txt", "first\nstaged line\nwork line\n++ new\n");
		Write(repo, "fresh.txt", "alpha\nbeta\n");
		// The zero byte marks blob.bin as binary. big.txt, at 1,100,000 bytes, is above 1,048,576,
		// one megabyte.
		File.WriteAllBytes(Path.Combine(repo, "blob.bin"), [1, 0, 2]);
		File.WriteAllText(Path.Combine(repo, "big.txt"), new string('x', 1_100_000));
		var w = await Harness.Open();
		// Six rows: c.txt, readme.txt in both the staged and changed groups, fresh.txt, blob.bin
		// and big.txt.
		await Harness.Until(() => FileRows(w).Count == 6);
		// The file in conflict has a combined diff: two sign columns, new numbers from the hunk's "+" range, old ones the first parent's.
		Select(w, "c.txt");
		await Harness.Until(() => Texts(w).Any(t => t.EndsWith("theirs") && t.Length < 8));
		// Finds the single ItemsControl that is bound to DiffLine items. It formats each item as
		// "Kind Old New Text" through reflection and drops the first item.
		var lines = w.GetVisualDescendants().OfType<ItemsControl>().Select(i => i.ItemsSource).OfType<IEnumerable<object>>().Single(s => s.GetType().ToString().Contains("DiffLine"))
			.Select(o => string.Join(" ", new[] { "Kind", "Old", "New", "Text" }.Select(p => o.GetType().GetProperty(p)!.GetValue(o)))).Skip(1);
		// The double space in "add  1" comes from an empty Old number. Only "ours" keeps an old
		// number, 1, from the first parent.
		Assert.Equal(["add  1 <<<<<<< HEAD", "add 1 2 ours", "add  3 =======", "add  4 theirs", "add  5 >>>>>>> other"], lines);
		// A refresh landing after the pick reselects the first row with that path, the staged one: pick again until it holds.
		await Harness.Until(() =>
		{
			if (Files(w).SelectedItem is not { } picked || Field<string>(picked, "Group") != "changed") Select(w, "readme.txt", "changed");
			return Texts(w).Contains("work line") && Texts(w).Contains("-- old") && Texts(w).Contains("++ new");
		});
		// The index-only diff shows "staged line" and no "work line".
		Toggle(w, "В ИНДЕКСЕ");
		await Harness.Until(() => Texts(w).Contains("staged line") && !Texts(w).Contains("work line"));
		// The diff against HEAD shows changes from both the index and the working tree, so both
		// lines are visible.
		Toggle(w, "ПРОТИВ HEAD");
		await Harness.Until(() => Texts(w).Contains("staged line") && Texts(w).Contains("work line"));
		// An untracked text file is shown whole, with both of its lines.
		Select(w, "fresh.txt");
		await Harness.Until(() => Texts(w).Contains("alpha") && Texts(w).Contains("beta"));
		Select(w, "blob.bin");
		await Harness.Until(() => Texts(w).Contains("Двоичный файл: его разница не показывается."));
		Select(w, "big.txt");
		await Harness.Until(() => Texts(w).Contains("Файл больше мегабайта: откройте его в VS Code."));
		w.Close();
	}

	[AvaloniaFact]
	public async Task Stage_names_out_of_profile_files_then_unstage_and_restore_after_asking()
	{
		var repo = Harness.Project();
		Write(repo, "readme.txt", "second\n");
		Write(repo, "notes.md", "n\n");
		Write(repo, "debug.log", "noise\n");
		var w = await Harness.Open();
		// debug.log is flagged Out, which the later question attributes to the rule "exclude
		// *.log".
		await Harness.Until(() => FileRows(w).Any(r => r.Path == "debug.log" && r.Out));
		// Marks both new files, notes.md and debug.log. F5 then stages the marks and must first
		// ask about the excluded file.
		Mask(w, "Отметить все новые");
		Key(w, Avalonia.Input.Key.F5);
		await Harness.Until(() => w.OwnedWindows.OfType<AskDialog>().Any());
		var question = Texts(w.OwnedWindows.OfType<AskDialog>().First()).ToList();
		Assert.Contains("debug.log  (exclude *.log)", question);
		Assert.Contains("Взять остальные (1)?", question);
		// Answering yes stages only the others. debug.log stays untracked ("??").
		await Harness.Answer(true);
		await Refreshed(w, () => Harness.Git(repo, "diff", "--cached", "--name-only") == "notes.md");
		Assert.Contains("?? debug.log", Harness.Git(repo, "status", "--short"));

		await Harness.Until(() => FileRows(w).Any(r => r.Path == "notes.md" && r.Group == "staged"));
		Select(w, "notes.md", "staged");
		// Unstaging the selected staged row sends notes.md back to the new group.
		Harness.Press(w, "op_unstage");
		await Refreshed(w, () => Harness.Git(repo, "diff", "--cached", "--name-only") == "");

		await Harness.Until(() => FileRows(w).Any(r => r.Path == "notes.md" && r.Group == "new"));
		Select(w, "readme.txt", "changed");
		Harness.Press(w, "op_restore");
		// A "no" answer leaves the working file untouched. Only the second attempt, answered yes,
		// brings back "first\n".
		await Harness.Answer(false);
		Assert.Equal("second\n", File.ReadAllText(Path.Combine(repo, "readme.txt")));
		Harness.Press(w, "op_restore");
		await Harness.Answer(true);
		await Refreshed(w, () => File.ReadAllText(Path.Combine(repo, "readme.txt")) == "first\n");
		w.Close();
	}

	[AvaloniaFact]
	public async Task Commit_with_composed_message_and_tag_refuses_empty_subject_and_asks_for_amend()
	{
		var repo = Harness.Project();
		// The annotated tag web-v0.3.1 lets the series "Web" find its latest version. A minor step
		// then proposes v0.4.0.
		Harness.Git(repo, "tag", "-a", "web-v0.3.1", "-m", "t");
		Write(repo, "readme.txt", "second\n");
		Harness.Git(repo, "add", ".");
		var w = await Harness.Open();
		await Harness.Until(() => FileRows(w).Count == 1);
		Toggle(w, "fix");
		await Type(w, "commit_scope", "ui");
		await Type(w, "version_series", "Web");
		Toggle(w, "minor");
		await Harness.Until(() => Harness.Find<TextBox>(w, "version_value").Text == "v0.4.0");
		Tick(w, "поставить тег", true);

		// Ctrl+Enter with an empty subject only sets the status text. The commit count stays at 1,
		// the repository's single commit.
		Key(w, Avalonia.Input.Key.Enter, KeyModifiers.Control);
		Assert.Equal("Впишите тему коммита внизу.", Harness.Status(w));
		Assert.Equal("1", Harness.Git(repo, "rev-list", "--count", "HEAD"));

		await Type(w, "commit_subject", "кнопки крупнее");
		// The preview joins type, scope, series, version and subject, and shows the tag name after
		// the label mark.
		Assert.Contains("fix(ui): Web v0.4.0 - кнопки крупнее   🏷 web-v0.4.0", Texts(w));
		Key(w, Avalonia.Input.Key.Enter, KeyModifiers.Control);
		await Refreshed(w, () => Harness.Git(repo, "tag", "--list", "web-*").Contains("web-v0.4.0"));
		Assert.Equal("fix(ui): Web v0.4.0 - кнопки крупнее", Harness.Git(repo, "log", "-1", "--format=%s"));
		// The tag must point at the new HEAD; "^{commit}" peels the annotated tag to its commit.
		Assert.Equal(Harness.Git(repo, "rev-parse", "HEAD"), Harness.Git(repo, "rev-parse", "web-v0.4.0^{commit}"));
		// Once v0.4.0 exists, the next minor proposal is v0.5.0.
		await Harness.Until(() => Harness.Find<TextBox>(w, "version_value").Text == "v0.5.0");

		Tick(w, "поставить тег", false);
		Tick(w, "исправить прошлый (--amend)", true);
		await Type(w, "commit_subject", "иначе");
		Harness.Press(w, "op_commit");
		await Harness.Answer(true);
		await Refreshed(w, () => Harness.Git(repo, "log", "-1", "--format=%s").EndsWith("иначе"));
		// Amend replaces the last commit instead of adding one, so the count stays 2.
		Assert.Equal("2", Harness.Git(repo, "rev-list", "--count", "HEAD"));
		w.Close();
	}

	[AvaloniaFact]
	public async Task Coach_line_follows_the_state()
	{
		var repo = Mixed();
		var w = await Harness.Open();
		async Task Next(string coach)
		{
			// Each step refreshes by hand, because git is changed here behind the window's back.
			Refresh(w);
			await Harness.Until(() => Coach(w).StartsWith(coach));
		}
		await Harness.Until(() => Coach(w).StartsWith("Идёт слияние, конфликтов: 1"));
		Harness.Git(repo, "add", "c.txt");
		// Committing the resolved merge ends the merge state, so the coach moves on to the
		// remaining changed and new files.
		Harness.Git(repo, "commit", "-q", "--no-edit");
		await Next("Изменено 1, новых 2");
		Harness.Git(repo, "add", ".");
		await Next("В индексе 3");
		Harness.Git(repo, "commit", "-q", "-m", "all");
		await Next("У ветки нет пары");
		var remote = repo + "-remote.git";
		// Pushing with -u to a new bare remote gives the branch an upstream that is level with it.
		Harness.Git(repo, "init", "-q", "--bare", remote);
		Harness.Git(repo, "remote", "add", "origin", remote);
		Harness.Git(repo, "push", "-q", "-u", "origin", "main");
		await Next("Всё закоммичено и отправлено.");
		// An empty commit puts the branch exactly one commit ahead of its upstream.
		Harness.Git(repo, "commit", "-q", "--allow-empty", "-m", "ahead");
		await Next("Ветка впереди сервера на 1");
		w.Close();
	}

	// ===== правила =====

	[Fact]
	public void Status_parser_reads_renames_conflicts_untracked_and_no_commits()
	{
		// Porcelain v2 records are separated by NUL. The rename record ("2 R.") is followed by the
		// old path as its own field, which must not become a fifth file.
		var s = Git.ParseStatus(string.Join("\0", "# branch.oid 1234567890abcdef", "# branch.head main", "# branch.upstream origin/main",
			"# branch.ab +2 -1", "1 .M N... 100644 100644 100644 aaa bbb readme.txt",
			"2 R. N... 100644 100644 100644 aaa bbb R100 new name.txt", "old name.txt",
			"u UU N... 100644 100644 100644 100644 h1 h2 h3 c.txt", "? dir/a b.txt", ""));
		// "# branch.ab +2 -1" gives ahead 2 and behind 1.
		Assert.Equal(("main", "origin/main", 2, 1, false), (s.Branch, s.Upstream, s.Ahead, s.Behind, s.NoCommits));
		Assert.Equal(["readme.txt", "new name.txt", "c.txt", "dir/a b.txt"], s.Files.Select(f => f.Path));
		// Letters come from the XY codes: ".M" gives M, "R." gives R, "UU" gives U, and untracked
		// gives ?.
		Assert.Equal("MRU?", new string(s.Files.Select(f => f.Letter).ToArray()));
		Assert.Equal((1, 1, 1, 1), (s.StagedCount, s.ChangedCount, s.ConflictCount, s.NewCount));
		// The rename counts only as staged, and the conflict only as unstaged.
		Assert.True(s.Files[1].Staged && !s.Files[1].Unstaged && s.Files[2].Unstaged && !s.Files[2].Staged);

		// "(initial)" as the oid means there are no commits yet. With x named both by a
		// short-format line and an ordinary entry, StagedCount stays 1.
		var empty = Git.ParseStatus("# branch.oid (initial)\0# branch.head main\0A  x\01 A. N... 000000 100644 100644 000 ccc x\0");
		Assert.True(empty.NoCommits && empty.Upstream == "" && empty.StagedCount == 1);
		// A detached head leaves Branch empty and still counts as having commits.
		var detached = Git.ParseStatus("# branch.oid abc\0# branch.head (detached)\0");
		Assert.True(detached.Detached && detached.Branch == "" && !detached.NoCommits);
	}

	[AvaloniaFact]
	public async Task Commit_message_and_tag_name_rules()
	{
		Harness.Git(Harness.Project(), "tag", "checkpoint-v1.2.3");
		var w = await Harness.Open();
		await Harness.Until(() => Harness.Find<TextBox>(w, "version_value").Text is { Length: > 0 });
		// An empty series proposes the next version from the tags it names: checkpoint-v*.
		await Type(w, "version_series", "");
		Toggle(w, "patch");
		// A patch step on checkpoint-v1.2.3 gives v1.2.4.
		await Harness.Until(() => Harness.Find<TextBox>(w, "version_value").Text == "v1.2.4");
		Tick(w, "поставить тег", true);
		// Each case gives scope, series, version and the expected preview. The tag name is
		// lower-cased, with runs of other characters turned into single hyphens and trimmed from
		// the ends ("--Ab  C__" becomes "ab-c"). A scope of one space adds no parentheses. An
		// empty series falls back to the checkpoint prefix. The subject " тема " is trimmed.
		foreach (var (scope, series, version, shown) in new[]
		{
			("ui", "My Proj", "0.2.0", "docs(ui): My Proj 0.2.0 - тема   🏷 my-proj-v0.2.0"),
			("", "Web", "", "docs: тема   🏷 web-v"),
			("", "", "v1.0.0", "docs: v1.0.0 - тема   🏷 checkpoint-v1.0.0"),
			(" ", "--Ab  C__", "v2", "docs: --Ab  C__ v2 - тема   🏷 ab-c-v2"),
		})
		{
			await Type(w, "commit_scope", scope);
			await Type(w, "version_series", series);
			await Type(w, "version_value", version);
			await Type(w, "commit_subject", " тема ");
			Assert.Contains(shown, Texts(w));
		}
		w.Close();
	}

	[AvaloniaFact]
	public async Task Picked_marks_win_over_selection_group_and_headers_are_kept_out()
	{
		var repo = Harness.Project();
		Write(repo, "readme.txt", "second\n");
		Write(repo, "notes.md", "n\n");
		Write(repo, "staged.txt", "s\n");
		Write(repo, "other.txt", "o\n");
		Harness.Git(repo, "add", "staged.txt", "other.txt");
		var w = await Harness.Open();
		await Harness.Until(() => FileRows(w).Count == 4);
		Select(w, "notes.md");
		// Marks notes.md and then selects readme.txt. The F5 that follows must act on the mark,
		// not on the selection.
		Key(Files(w), Avalonia.Input.Key.Space);
		Select(w, "readme.txt");
		Key(w, Avalonia.Input.Key.F5);
		await Refreshed(w, () => FileRows(w).Any(r => r.Path == "notes.md" && r.Group == "staged"));
		Assert.Equal("M readme.txt", Harness.Git(repo, "status", "--short", "readme.txt"));

		// Selecting the header of the index group refuses to unstage with a status message.
		// Selecting a file from the changed group gets the same refusal.
		Files(w).SelectedItem = Files(w).ItemsSource!.Cast<object>().First(o => Field<string>(o, "Head").StartsWith("В ИНДЕКСЕ"));
		Harness.Press(w, "op_unstage");
		Assert.Equal("Выберите или отметьте файлы из группы В ИНДЕКСЕ.", Harness.Status(w));
		Select(w, "readme.txt");
		Harness.Press(w, "op_unstage");
		Assert.Equal("Выберите или отметьте файлы из группы В ИНДЕКСЕ.", Harness.Status(w));

		Select(w, "staged.txt");
		Key(Files(w), Avalonia.Input.Key.Space);
		// With "только отмеченные" ticked, only the marked staged.txt goes into the commit.
		// notes.md and other.txt stay in the index.
		Tick(w, "только отмеченные", true);
		await Type(w, "commit_subject", "часть");
		Harness.Press(w, "op_commit");
		await Refreshed(w, () => Harness.Git(repo, "log", "-1", "--format=%s").EndsWith("часть"));
		Assert.Equal("staged.txt", Harness.Git(repo, "show", "--format=", "--name-only", "HEAD"));
		Assert.Equal(["notes.md", "other.txt"], Harness.Git(repo, "diff", "--cached", "--name-only").Split('\n'));
		w.Close();
	}
}
