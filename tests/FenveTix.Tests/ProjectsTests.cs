/*
 * Exercises the projects section of the window and the Door projects commands: registry storage,
 * the folders browser, record editing, cleaning, scanning, cloning, batch runs, the side column
 * and committing marked projects. Fresh resets the projects root and deletes hub_projects.json, so
 * each test counts only the records it creates itself. Repo and Pair build git and non-git folders
 * under Harness.Root/work. UI checks reach private window fields and row fields through Field by
 * reflection. A class-wide Loaded handler collects menu items, which lets RootMenu find the items
 * of the root popup. Stored reads the registry file raw, so tests can see the relative paths that
 * Door's list output expands.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;

namespace FenveTix.Tests;

public class ProjectsTests
{
	/// <summary>
	/// Filled by the Loaded class handler with every menu item that loads; RootMenu clears it
	/// before opening a menu so only that menu's items are searched.
	/// </summary>
	static readonly List<MenuItem> Menu = [];

	/// <summary>
	/// Registered once per process in the static constructor, so menu items are caught without
	/// walking the window's tree.
	/// </summary>
	static ProjectsTests() => Control.LoadedEvent.AddClassHandler<MenuItem>((item, _) => Menu.Add(item));

	static string Registry => Path.Combine(Harness.Root, "projects", "hub_projects.json");

	/// <summary>Пустой реестр и корень проектов по умолчанию: записи этого класса считает сам класс.</summary>
	static void Fresh()
	{
		// The root is reset before the file is deleted, so the default root under
		// Harness.Root/projects applies when each test starts, and records left by earlier tests
		// disappear with the file.
		Harness.Door("storage", "--reset-projects-root");
		File.Delete(Registry);
	}

	static string Dir(string name)
	{
		// The GUID suffix keeps folders from different runs apart even when they share a name.
		var dir = Path.Combine(Harness.Root, "work", name + "-" + Guid.NewGuid().ToString("N")[..6]);
		Directory.CreateDirectory(dir);
		return dir;
	}

	/// <summary>Репозиторий с одним коммитом readme.txt.</summary>
	static string Repo(string folder)
	{
		Directory.CreateDirectory(folder);
		// Branch main is named explicitly, and the readme.txt containing first is what later
		// checks compare against.
		Harness.Git(folder, "init", "-q", "-b", "main");
		File.WriteAllText(Path.Combine(folder, "readme.txt"), "first\n");
		Harness.Git(folder, "add", ".");
		Harness.Git(folder, "commit", "-q", "-m", "first");
		return folder;
	}

	/// <summary>ИСХОДНИК без .git (readme.txt и, если дан, extra.txt) и GIT-КОПИЯ с одним коммитом.</summary>
	static (string Source, string Mirror) Pair(string id, string extra = "")
	{
		var dir = Dir(id);
		// Only the mirror is a repository; its single commit holds readme.txt with the same text
		// the source gets.
		var (source, mirror) = (Path.Combine(dir, "source"), Repo(Path.Combine(dir, "mirror")));
		Directory.CreateDirectory(source);
		File.WriteAllText(Path.Combine(source, "readme.txt"), "first\n");
		// With no extra, source and mirror hold the same content; with extra, the source has one
		// file more, which gives a copy 1 plan.
		if (extra.Length > 0) File.WriteAllText(Path.Combine(source, "extra.txt"), extra);
		// The project is registered but not made active.
		Harness.Door("projects", "set", id, "--source", source, "--mirror", mirror, "--branch", "main");
		return (source, mirror);
	}

	static JsonObject Json(params string[] args) => (JsonObject)JsonNode.Parse(Harness.Door(args))!;

	/// <summary>Записи реестра так, как они лежат в файле.</summary>
	static Dictionary<string, JsonObject> Stored() => File.Exists(Registry)
		? JsonNode.Parse(File.ReadAllText(Registry))!["projects"]!.AsArray().OfType<JsonObject>().ToDictionary(r => r["id"]!.ToString())
		: [];

	static async Task<MainWindow> OpenProjects(double width = 1500)
	{
		var w = await Harness.Open();
		// Width is set before the section switch; tests use 1700 where the side column must be
		// docked and narrow the window to 1200 to see it hide.
		w.Width = width;
		Harness.Press(w, "section_projects");
		await Harness.Idle(w);
		return w;
	}

	static T Field<T>(object o, string name) =>
		(T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)!.GetValue(o)!;

	/// <summary>
	/// A list without ItemsSource gives an empty list instead of null.
	/// </summary>
	static List<object> Items(Window w, string list) => Harness.Find<ListBox>(w, list).ItemsSource?.Cast<object>().ToList() ?? [];

	static object Item(Window w, string list, string field, string value) =>
		Items(w, list).First(o => Field<object>(o, field)?.ToString() == value);

	static List<string> Names(Window w) => Items(w, "folders").Select(o => Field<string>(o, "Name")).ToList();

	/// <summary>
	/// Menu items get MenuItem.ClickEvent and every other control, toggles included, gets
	/// Button.ClickEvent, so the click handlers run without pointer input.
	/// </summary>
	static void Click(Control c) => c.RaiseEvent(new RoutedEventArgs(c is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

	static T ByText<T>(Control c, string text) where T : ContentControl =>
		c.GetLogicalDescendants().OfType<T>().First(b => b.Content as string == text
			|| b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text));

	/// <summary>
	/// Walks the visual tree, so it also sees TextBlocks created by item templates.
	/// </summary>
	static string Texts(Control c) => string.Join("\n", c.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));

	/// <summary>Пункт меню корня проектов, чей заголовок начинается так.</summary>
	static async Task RootMenu(Window w, string header)
	{
		Menu.Clear();
		Harness.Press(w, "projects_root");
		// The header is matched by prefix because the root menu items carry text after their fixed
		// start.
		await Harness.Until(() => Menu.Any(m => (m.Header as string ?? "").StartsWith(header)));
		var item = Menu.First(m => (m.Header as string ?? "").StartsWith(header));
		Click(item);
		// The 100 ms pause gives the clicked item's handler time to begin before callers poll for
		// its effects.
		await Task.Delay(100);
	}

	[AvaloniaFact]
	public async Task Lab_fills_the_registry_with_ten_projects_and_opens_LAB_md()
	{
		Fresh();
		// One base project plus the ten lab- records gives the eleven rows awaited below.
		Harness.Project("base");
		var w = await OpenProjects();
		Harness.Press(w, "lab_create");
		await Harness.Until(() => Items(w, "projects").Count == 11, 60000);
		Assert.Equal(10, Stored().Keys.Count(id => id.StartsWith("lab-")));
		Assert.Contains("lab-10-pair", Harness.Log(w));
		var lab = Path.Combine(Harness.Root, "examples", "lab");
		// The 09-revert HEAD is expected to be unchanged after lab create --replace.
		var head = Harness.Git(Path.Combine(lab, "09-revert"), "rev-parse", "HEAD");
		Harness.Door("lab", "create", "--replace");
		Assert.Equal(head, Harness.Git(Path.Combine(lab, "09-revert"), "rev-parse", "HEAD"));

		Click(ByText<Button>(w, "открыть LAB.md"));
		var opened = Path.Combine(Harness.Root, "logs", "opened.log");
		// Opening LAB.md must write its full path into opened.log.
		await Harness.Until(() => File.Exists(opened) && File.ReadAllText(opened).Contains(Path.Combine(lab, "LAB.md")));
		w.Close();
	}

	[AvaloniaFact]
	public async Task Folders_panel_enters_goes_up_filters_and_marks_layers_and_git_folders()
	{
		Fresh();
		var top = Dir("fold");
		// top holds a registered repo, an unregistered repo and a plain folder with a subfolder;
		// the panel is expected to start at top, the parent of the active project's source.
		var reg = Repo(Path.Combine(top, "reg"));
		Repo(Path.Combine(top, "loose"));
		Directory.CreateDirectory(Path.Combine(top, "plain", "inner"));
		Harness.Door("projects", "set", "fold", "--source", reg, "--branch", "main");
		Harness.Door("projects", "active", "fold");
		var w = await OpenProjects();
		// A folder's mark is its layer text plus git when its Git flag is set: reg is expected as
		// source, loose as git and plain as empty.
		string Mark(string name) { var r = Item(w, "folders", "Name", name); return Field<string>(r, "Layer") + (Field<bool>(r, "Git") ? "git" : ""); }
		Assert.Equal(top, Field<string>(w, "_foldersAt"));
		// .. comes first, and the folders follow it sorted by name.
		Assert.Equal(["..", "loose", "plain", "reg"], Names(w));
		Assert.Equal(("source", "git", ""), (Mark("reg"), Mark("loose"), Mark("plain")));

		// The filter LOO still keeps loose, so matching ignores case, and .. stays visible.
		Harness.Find<TextBox>(w, "folders_quick").Text = "LOO";
		await Harness.Until(() => Names(w).SequenceEqual(["..", "loose"]));
		Harness.Find<TextBox>(w, "folders_quick").Text = "";
		await Harness.Until(() => Names(w).Count == 4);

		var list = Harness.Find<ListBox>(w, "folders");
		list.SelectedItem = Item(w, "folders", "Name", "plain");
		// Return on the selected folder enters it; going up afterwards returns to top and
		// reselects the folder that was left.
		list.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Return });
		Assert.Equal(["..", "inner"], Names(w));
		Harness.Press(w, "folders_up");
		Assert.Equal(top, Field<string>(w, "_foldersAt"));
		Assert.Equal("plain", Field<string>(list.SelectedItem!, "Name"));

		// The projects bookmark toggle appears asynchronously; clicking it jumps to the projects
		// root, and the drives toggle lists a drive row for /.
		await Harness.Until(() => w.GetLogicalDescendants().OfType<ToggleButton>().Any(t => t.Content as string == "projects"));
		Click(ByText<ToggleButton>(w, "projects"));
		Assert.Equal(Path.Combine(Harness.Root, "projects"), Field<string>(w, "_foldersAt"));
		Click(ByText<ToggleButton>(w, "ДИСКИ"));
		Assert.Contains(Items(w, "folders"), r => Field<bool>(r, "Drive") && Field<string>(r, "Path") == "/");
		w.Close();
	}

	[AvaloniaFact]
	public async Task Record_shows_saves_removes_and_a_double_click_opens_the_project()
	{
		Fresh();
		Harness.Project("rec-a");
		var b = Harness.Project("rec-b");
		Harness.Door("projects", "active", "rec-a");
		var w = await OpenProjects();
		var projects = Harness.Find<ListBox>(w, "projects");
		projects.SelectedItem = Item(w, "projects", "Id", "rec-b");
		// Selecting a row loads the record editor, so the source box shows rec-b's folder.
		Assert.Equal(b, Field<TextBox>(w, "_recSource").Text);

		var docs = Path.Combine(Harness.Root, "projects", "docs-b");
		Directory.CreateDirectory(docs);
		// The docs folder is inside the projects root, so it must be stored as the relative
		// docs-b, and the branch is stored as default_branch.
		Field<TextBox>(w, "_recDocs").Text = docs;
		Field<TextBox>(w, "_recBranch").Text = "dev";
		Harness.Press(w, "record_save");
		await Harness.Until(() => Stored()["rec-b"]["default_branch"]?.ToString() == "dev");
		Assert.Equal("docs-b", Stored()["rec-b"]["docs_path"]!.ToString());
		// The list row's Docs field holds the absolute path even though the file stores it
		// relative.
		await Harness.Until(() => Harness.Log(w).Contains("[OK] запись сохранена") && Field<string>(Item(w, "projects", "Id", "rec-b"), "Docs") == docs);
		await Harness.Idle(w);
		// After the reload the row is selected again to check that the editor still loads its
		// source.
		await Task.Delay(300);
		projects.SelectedItem = Item(w, "projects", "Id", "rec-b");
		Assert.Equal(b, Field<TextBox>(w, "_recSource").Text);
		Harness.Press(w, "record_remove");
		// Removing asks for confirmation; after yes the record goes while the project folder stays
		// on disk.
		await Harness.Answer(true);
		await Harness.Until(() => !Stored().ContainsKey("rec-b") && Items(w, "projects").Count == 1);
		Assert.True(Directory.Exists(b));

		projects.SelectedItem = Item(w, "projects", "Id", "rec-a");
		// A double tap on a row opens that project and switches to the changes section.
		projects.RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, null!));
		await Harness.Until(() => Harness.Find<ToggleButton>(w, "section_changes").IsChecked == true);
		Assert.Equal("rec-a", Field<string>(Field<object>(w, "_project"), "Id"));
		w.Close();
	}

	[AvaloniaFact]
	public async Task Clean_asks_and_drops_records_without_folders_and_scan_imports_the_picked_folder()
	{
		Fresh();
		var a = Harness.Project("keep");
		// dup points at keep's source and gone at a folder deleted right after, so clean must
		// leave only keep.
		Harness.Door("projects", "set", "dup", "--source", a);
		var gone = Dir("gone");
		Harness.Door("projects", "set", "gone", "--source", gone);
		Directory.Delete(gone);
		var shelf = Dir("shelf");
		Repo(Path.Combine(shelf, "found"));
		var w = await OpenProjects();

		Harness.Press(w, "projects_clean");
		await Harness.Answer(true);
		await Harness.Until(() => Stored().Count == 1 && Items(w, "projects").Count == 1);
		Assert.True(Stored().ContainsKey("keep"));

		// Scanning the picked shelf folder finds the one repository inside it and imports it under
		// its folder name.
		Harness.Find<ListBox>(w, "folders").SelectedItem = Item(w, "folders", "Path", shelf);
		Harness.Press(w, "projects_scan");
		await Harness.Answer(true);
		await Harness.Until(() => Items(w, "projects").Count == 2);
		Assert.Equal(Path.Combine(shelf, "found"), Stored()["found"]["source_path"]!.ToString());
		Assert.Contains("найдено 1, добавлено 1, уже были 0", Harness.Log(w));
		w.Close();
	}

	[AvaloniaFact]
	public async Task Clone_from_a_local_path_lands_in_the_picked_folder_and_joins_the_registry()
	{
		Fresh();
		Harness.Project("clone-base");
		// The origin folder ends in .git, and the clone is expected in dest/app and registered
		// under the id app.
		var origin = Repo(Path.Combine(Dir("origin"), "app.git"));
		var dest = Dir("dest");
		var w = await OpenProjects();
		Harness.Find<ListBox>(w, "folders").SelectedItem = Item(w, "folders", "Path", dest);
		Harness.Find<TextBox>(w, "clone_url").Text = origin;
		Harness.Press(w, "projects_clone");
		await Harness.Answer(true);
		await Harness.Until(() => Items(w, "projects").Count == 2, 60000);
		// The side column is refreshed separately from the main list, so both lists are awaited.
		await Harness.Until(() => Items(w, "side_projects").Count == 2);
		Assert.True(Directory.Exists(Path.Combine(dest, "app", ".git")));
		Assert.Equal(Path.Combine(dest, "app"), Stored()["app"]["source_path"]!.ToString());
		w.Close();
	}

	[AvaloniaFact]
	public async Task Batch_fills_the_state_column_and_side_pills_and_reports_per_project()
	{
		Fresh();
		// pair's source has extra.txt that its mirror lacks; dirty has a modified readme.txt in
		// its own repository.
		Pair("pair", "new\n");
		var dirty = Harness.Project("dirty");
		File.WriteAllText(Path.Combine(dirty, "readme.txt"), "changed\n");
		var w = await OpenProjects(1700);
		await Harness.Until(() => Field<Dictionary<string, (Border, TextBlock)>>(w, "_sidePills").Count == 2);

		await Run(w, "batch_status");
		// The status batch marks dirty with 1 change and pair's mirror with 0, which gives ok 1
		// and attention 1.
		await Harness.Until(() => Texts(Harness.Find<ListBox>(w, "projects")).Contains("1 изм."));
		Assert.Contains("projects 2 · ok 1 · attention 1 · errors 0", Harness.Log(w));
		Assert.Contains("pair: GIT-КОПИЯ · main · 0 изм.", Harness.Log(w));
		// dirty's side pill becomes visible with a count of 1.
		var pill = Field<Dictionary<string, (Border Border, TextBlock Count)>>(w, "_sidePills")["dirty"];
		Assert.True(pill.Border.IsVisible);
		Assert.Equal("1", pill.Count.Text);

		await Run(w, "batch_plan");
		// pair's plan is copy 1 for extra.txt and same 1 for readme.txt; dirty has no mirror, so
		// it logs an error instead.
		Assert.Contains("pair: copy 1, touch 0, delete 0, same 1", Harness.Log(w));
		Assert.Contains("[ERR] dirty: у проекта dirty слой mirror не задан", Harness.Log(w));
		await Run(w, "batch_safety");
		Assert.Contains("dirty: files 1, findings 0, blockers 0", Harness.Log(w));
		await Run(w, "batch_verify");
		// Nothing has been applied, so verify finds readme.txt the same and extra.txt missing.
		Assert.Contains("pair: same 1, changed 0, missing 1", Harness.Log(w));
		Assert.Contains("отчёт: ", Harness.Log(w));

		await Run(w, "projects_workspace");
		var ws = JsonNode.Parse(File.ReadAllText(Path.Combine(Harness.Root, "projects", "hub_projects.code-workspace")))!;
		// The workspace file is expected to list three folders for these two projects.
		Assert.Equal(3, ws["folders"]!.AsArray().Count);
		w.Close();
	}

	static async Task Run(Window w, string id)
	{
		Harness.Press(w, id);
		await Harness.Idle(w);
	}

	[AvaloniaFact]
	public async Task Side_column_selects_marks_folds_and_its_root_menu_moves_the_projects_root()
	{
		Fresh();
		var other = Harness.Project("side-b");
		// An untracked new.txt gives side-b a change count of 1.
		File.WriteAllText(Path.Combine(other, "new.txt"), "x\n");
		Harness.Project("side-a");
		var root = Dir("root");
		var w = await OpenProjects(1700);
		var frame = w.FindControl<Border>("SideFrame")!;
		Assert.True(frame.IsVisible);
		// Selecting a project in the side column makes it the active project, which Door must then
		// report.
		Harness.Find<ListBox>(w, "side_projects").SelectedItem = Item(w, "side_projects", "Id", "side-b");
		await Harness.Until(() => w.FindControl<TextBlock>("LayerPath")!.Text == other);
		await Harness.Until(() => Field<Dictionary<string, (Border Border, TextBlock Count)>>(w, "_sidePills")["side-b"].Count.Text == "1");
		Assert.Equal("side-b", Json("projects", "list")["active_project_id"]!.ToString());

		var badge = Field<TextBlock>(w, "_sideBadge");
		Click(ByText<ToggleButton>(w, "ALL"));
		// The badge shows the marked count and the total: ALL gives 2 | 2 and CLEAR gives 0 | 2.
		Assert.Equal("2 | 2", badge.Text);
		Click(ByText<ToggleButton>(w, "CLEAR"));
		Assert.Equal("0 | 2", badge.Text);

		Harness.Press(w, "side_fold");
		Assert.False(frame.IsVisible);
		Harness.Press(w, "side_open");
		Assert.True(frame.IsVisible);
		// At 1200 the side column hides; when opened it floats above the content with ZIndex 10,
		// and selecting a project closes it again.
		w.Width = 1200;
		await Harness.Until(() => !frame.IsVisible);
		Harness.Press(w, "side_open");
		Assert.True(frame.IsVisible);
		Assert.Equal(10, frame.ZIndex);
		Harness.Find<ListBox>(w, "side_projects").SelectedItem = Item(w, "side_projects", "Id", "side-a");
		Assert.False(frame.IsVisible);

		// Making the empty root folder the projects root leaves no projects; restoring the default
		// brings both back.
		Harness.Find<ListBox>(w, "folders").SelectedItem = Item(w, "folders", "Path", root);
		await RootMenu(w, "Сделать корнем");
		await Harness.Until(() => Field<string>(w, "_rootPath") == root && Items(w, "projects").Count == 0);
		Assert.Equal(root, Json("storage")["result"]!["projects_root"]!.ToString());
		await RootMenu(w, "Вернуть корень по умолчанию");
		await Harness.Until(() => Field<string>(w, "_rootPath") == Path.Combine(Harness.Root, "projects") && Items(w, "projects").Count == 2);
		await RootMenu(w, "Импорт реестра");
		// The headless session has no file dialogs, so import and export only report that in the
		// status.
		Assert.StartsWith("Окна выбора файла нет", Harness.Status(w));
		await RootMenu(w, "Экспорт реестра");
		Assert.StartsWith("Окна сохранения файла нет", Harness.Status(w));
		w.Close();
	}

	/// <summary>Отмечает в боковой колонке ровно эти проекты.</summary>
	static async Task MarkOnly(Window w, params string[] ids)
	{
		// Clearing first means only the given ids end up marked.
		Click(ByText<ToggleButton>(w, "CLEAR"));
		var side = Harness.Find<ListBox>(w, "side_projects");
		// Each row's container must have its DataContext before its checkbox can be matched to an
		// id.
		await Harness.Until(() => side.GetVisualDescendants().OfType<ListBoxItem>().Count(i => i.DataContext != null) == Items(w, "side_projects").Count);
		foreach (var item in side.GetVisualDescendants().OfType<ListBoxItem>())
			if (ids.Contains(Field<string>(item.DataContext!, "Id")))
				item.GetVisualDescendants().OfType<CheckBox>().First().IsChecked = true;
	}

	[AvaloniaFact]
	public async Task Marked_commit_checkpoints_each_mirror_stops_with_reasons_and_STOP_lists_the_rest()
	{
		Fresh();
		// Six projects each reach a different outcome: a-done commits, e-clean has nothing to
		// commit, and the other four stop, for 1, 1 and 4.
		var (_, done) = Pair("a-done", "new\n");
		Harness.Project("b-nomirror");
		Pair("c-secret", "password = 'hunter2hunter2'\n");
		var (gone, _) = Pair("d-nosource");
		Directory.Delete(gone, true);
		Pair("e-clean");
		var (_, bin) = Pair("f-bin");
		// f-bin's mirror gains a bin/ folder that the profile does not let through, so the
		// checkpoint stops and the mirror's last commit stays first.
		Directory.CreateDirectory(Path.Combine(bin, "bin"));
		File.WriteAllText(Path.Combine(bin, "bin", "x.txt"), "x\n");
		Harness.Door("projects", "active", "a-done");
		var w = await OpenProjects(1700);
		await Harness.Until(() => Harness.Find<ListBox>(w, "side_projects").GetVisualDescendants().OfType<CheckBox>().Count() == 6);
		await MarkOnly(w, "a-done", "b-nomirror", "c-secret", "d-nosource", "e-clean", "f-bin");
		Harness.Find<TextBox>(w, "marked_subject").Text = "checkpoint one";
		Harness.Press(w, "marked_commit");
		await Harness.Until(() => Harness.Log(w).Contains("Коммит отмеченных: сделано"), 90000);
		var log = Harness.Log(w);
		Assert.Contains("Коммит отмеченных: сделано 1, без изменений 1, остановлено 4.", log);
		Assert.Equal("checkpoint one", Harness.Git(done, "log", "-1", "--format=%s"));
		// A successful checkpoint leaves the mirror with no uncommitted changes.
		Assert.Equal("", Harness.Git(done, "status", "--porcelain"));
		Assert.Contains("b-nomirror: у GIT-КОПИИ нет своего репозитория", log);
		Assert.Contains("c-secret: проверка секретов нашла блокирующее", log);
		Assert.Contains("d-nosource: зеркало не записалось", log);
		Assert.Contains("e-clean: в GIT-КОПИИ нечего коммитить.", log);
		Assert.Contains("f-bin: профиль не пропускает 1: bin/", log);
		Assert.Equal("first", Harness.Git(bin, "log", "-1", "--format=%s"));

		await Harness.Idle(w);
		await MarkOnly(w, "a-done", "e-clean");
		// done/../source is the pair's source folder, because Pair puts source and mirror side by
		// side; the new file gives a-done something to commit.
		File.WriteAllText(Path.Combine(done, "..", "source", "more.txt"), "more\n");
		Harness.Press(w, "marked_commit");
		// Stop is pressed right after starting, so e-clean is listed as not started and a-done's
		// last commit stays checkpoint one.
		Harness.Press(w, "stop");
		await Harness.Until(() => Harness.Log(w).Contains("СТОП: не начаты e-clean."));
		Assert.Equal("checkpoint one", Harness.Git(done, "log", "-1", "--format=%s"));
		w.Close();
	}

	[AvaloniaFact]
	public async Task Registry_stores_paths_inside_the_root_relative_cleans_and_scans_to_its_depth()
	{
		Fresh();
		var inside = Repo(Path.Combine(Harness.Root, "projects", "in-" + Guid.NewGuid().ToString("N")[..6]));
		var outside = Repo(Path.Combine(Dir("out"), "app"));
		Harness.Door("projects", "set", "in", "--source", inside, "--docs", Path.Combine(inside, "docs"));
		Harness.Door("projects", "set", "out", "--source", outside);
		// Paths inside the projects root are stored relative to it with forward slashes, paths
		// outside stay absolute, and the list output expands them back.
		Assert.Equal(Path.GetFileName(inside), Stored()["in"]["source_path"]!.ToString());
		Assert.Equal(Path.GetFileName(inside) + "/docs", Stored()["in"]["docs_path"]!.ToString());
		Assert.Equal(outside, Stored()["out"]["source_path"]!.ToString());
		var listed = Json("projects", "list")["projects"]!.AsArray().OfType<JsonObject>().ToDictionary(p => p["id"]!.ToString());
		Assert.Equal(inside, listed["in"]["source_path"]!.ToString());

		// twin repeats out's source and lost points at a missing folder; the dry run names both
		// without touching the file.
		Harness.Door("projects", "set", "twin", "--source", outside);
		Harness.Door("projects", "set", "lost", "--source", Path.Combine(Harness.Root, "no-such"));
		Harness.Door("projects", "active", "lost");
		var dry = Json("projects", "clean", "--dry-run");
		Assert.Equal(["twin", "lost"], dry["removed"]!.AsArray().Select(r => r!["id"]!.ToString()));
		Assert.Equal(4, Stored().Count);
		Json("projects", "clean");
		Assert.Equal(["in", "out"], Stored().Keys);
		// Clean removes twin and lost, and because lost was active, the active id becomes empty.
		Assert.Equal("", Json("projects", "list")["active_project_id"]!.ToString());

		var shelf = Dir("shelf");
		Repo(Path.Combine(shelf, "one"));
		Directory.CreateDirectory(Path.Combine(shelf, "group", "two"));
		File.WriteAllText(Path.Combine(shelf, "group", "two", "package.json"), "{}");
		Directory.CreateDirectory(Path.Combine(shelf, "group", "deep", "three"));
		File.WriteAllText(Path.Combine(shelf, "group", "deep", "three", "go.mod"), "module x\n");
		int Candidates(params string[] args) => Json(["projects", "scan", .. args])["summary"]!["candidates"]!.GetValue<int>();
		// Depths: one is a repository at depth 1, group/two has package.json at depth 2 and
		// group/deep/three has go.mod at depth 3, so the counts are 1, 2 by default and 3; a scan
		// of one itself finds 1.
		Assert.Equal(1, Candidates(shelf, "--depth", "1"));
		Assert.Equal(2, Candidates(shelf));
		Assert.Equal(3, Candidates(shelf, "--depth", "3"));
		Assert.Equal(1, Candidates(Path.Combine(shelf, "one")));
		Assert.Equal(2, Stored().Count);
		// The first deep import adds all three, for 5 records, and repeating it skips all three.
		var imported = Json("projects", "scan", shelf, "--import", "--depth", "3")["summary"]!;
		Assert.Equal((3, 0), (imported["imported"]!.GetValue<int>(), imported["skipped"]!.GetValue<int>()));
		Assert.Equal(3, Json("projects", "scan", shelf, "--import", "--depth", "3")["summary"]!["skipped"]!.GetValue<int>());
		Assert.Equal(5, Stored().Count);
	}
}
