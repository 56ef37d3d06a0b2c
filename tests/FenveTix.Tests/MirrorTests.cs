/*
 * Drives the mirror and service features through both the headless Avalonia window and the Door
 * command interface, then checks the results against real files and git repositories on disk. Pair
 * builds a source folder without git and a one-commit git mirror under Harness.Root, registers
 * them through Door and makes the project active. UI tests open the window at a section, press
 * controls by name and wait for idle before reading the log, the plan list or the files. Door
 * tests parse Door's JSON output directly. UseProfile rewrites the profile config and the registry
 * on disk before the next Door call reads them.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;

namespace FenveTix.Tests;

public class MirrorTests
{
	/// <summary>ИСХОДНИК без .git и GIT-КОПИЯ с одним коммитом, как пара лаборатории; проект активен.</summary>
	static (string Source, string Mirror) Pair(string id = "pair")
	{
		// The six-character GUID suffix keeps folders apart across repeated runs and across theory
		// cases that reuse an id, while the id itself is what Door registers.
		var dir = Path.Combine(Harness.Root, "work", id + "-" + Guid.NewGuid().ToString("N")[..6]);
		var (source, mirror) = (Path.Combine(dir, "source"), Path.Combine(dir, "mirror"));
		Directory.CreateDirectory(source);
		Directory.CreateDirectory(mirror);
		// Only the mirror gets a repository, and its branch is named main so that it matches the
		// --branch main registration below.
		Harness.Git(mirror, "init", "-q", "-b", "main");
		// Both folders get identical README.md and page.html, so right after the commit the
		// mirror's tree equals the source.
		foreach (var folder in new[] { source, mirror })
		{
			File.WriteAllText(Path.Combine(folder, "README.md"), "# pair\n");
			File.WriteAllText(Path.Combine(folder, "page.html"), "<h1>pair</h1>\n");
		}
		Harness.Git(mirror, "add", ".");
		Harness.Git(mirror, "commit", "-q", "-m", "first");
		// The edits after the commit leave the source one changed file (page.html) and one new
		// file (about.html) ahead, with README.md unchanged, which is the copy 1 · update 1 · same
		// 1 split the tests expect.
		File.AppendAllText(Path.Combine(source, "page.html"), "<p>new</p>\n");
		File.WriteAllText(Path.Combine(source, "about.html"), "<p>about</p>\n");
		// Registration and activation happen before any window opens, so a window opened
		// afterwards starts on this pair as its project.
		Harness.Door("projects", "set", id, "--source", source, "--mirror", mirror, "--branch", "main");
		Harness.Door("projects", "active", id);
		return (source, mirror);
	}

	/// <summary>
	/// Door's output must be a JSON object; any other result makes the cast or the null-forgiving
	/// access throw, which fails the test.
	/// </summary>
	static JsonObject Json(params string[] args) => (JsonObject)JsonNode.Parse(Harness.Door(args))!;

	static async Task<MainWindow> OpenAt(string section)
	{
		var w = await Harness.Open();
		Harness.Press(w, "section_" + section);
		// The idle wait lets the newly shown section build its controls before callers look them
		// up by name.
		await Harness.Idle(w);
		return w;
	}

	/// <summary>
	/// Fires the routed Click handlers of the toggle named layer_ plus the layer name, without
	/// needing pointer input.
	/// </summary>
	static void Layer(MainWindow w, string layer) =>
		Harness.Find<ToggleButton>(w, "layer_" + layer).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

	/// <summary>Every text the window shows, joined.</summary>
	static string Texts(Control c) => string.Join("\n", c.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));

	/// <summary>Строки списка плана: действие и путь.</summary>
	static List<string> Plan(MainWindow w) => (Harness.Find<ListBox>(w, "plan").ItemsSource?.Cast<object>() ?? []).Select(r =>
		r.GetType().GetProperty("Action")!.GetValue(r) + " " + r.GetType().GetProperty("Path")!.GetValue(r)).ToList();

	static async Task Run(MainWindow w, string id)
	{
		// Each press is followed by an idle wait so the handler's asynchronous work has settled
		// before the asserts read the log or the files.
		Harness.Press(w, id);
		await Harness.Idle(w);
	}

	/// <summary>
	/// Sends an unmodified key press through the headless window; the F2 checks below use it as
	/// their shortcut.
	/// </summary>
	static void Key(MainWindow w, Avalonia.Input.Key key) =>
		w.KeyPress(key, Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PhysicalKey.None, null);

	/// <summary>
	/// Reads the private _repoKind field by reflection; if the field is renamed, GetField returns
	/// null and the test throws.
	/// </summary>
	static string RepoKind(MainWindow w) =>
		(string)typeof(MainWindow).GetField("_repoKind", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(w)!;

	[AvaloniaFact]
	public async Task Mirror_shows_the_profile_plans_applies_and_verifies()
	{
		var (source, mirror) = Pair();
		var w = await OpenAt("mirror");
		// The profile text is awaited first because the section fills it in asynchronously; the
		// plain mode, node_modules/ and *.log are then expected among the shown rules.
		await Harness.Until(() => Texts(w).Contains("точное зеркало"));
		var texts = Texts(w);
		Assert.Contains("plain", texts);
		Assert.Contains("node_modules/", texts);
		Assert.Contains("*.log", texts);

		// F2 is expected to build a plan here; waiting for two rows and then for idle ensures the
		// log summary has been written before it is checked.
		Key(w, Avalonia.Input.Key.F2);
		await Harness.Until(() => Plan(w).Count == 2);
		await Harness.Idle(w);
		Assert.Equal(["copy about.html", "touch page.html"], Plan(w));
		Assert.Contains("скопировать 1 · обновить 1 · удалить 0 · без изменений 1", Harness.Log(w));

		// The dry-run checkbox is still checked at this point, so apply must leave the mirror
		// untouched and the plan in place.
		await Run(w, "mirror_apply");
		Assert.False(File.Exists(Path.Combine(mirror, "about.html")));
		Assert.Equal(2, Plan(w).Count);

		((CheckBox)w.GetLogicalDescendants().OfType<CheckBox>().First(c => c.Content as string == "сухой прогон")).IsChecked = false;
		// With dry run off, apply writes the files, and the plan list then resets to a single
		// prompt row.
		await Run(w, "mirror_apply");
		Assert.Equal(File.ReadAllText(Path.Combine(source, "page.html")), File.ReadAllText(Path.Combine(mirror, "page.html")));
		Assert.True(File.Exists(Path.Combine(mirror, "about.html")));
		Assert.Contains("Нажмите «план»", Plan(w).Single());

		// After the real apply, all three files (README.md, page.html and about.html) count as
		// matching.
		await Run(w, "mirror_verify");
		Assert.Contains("совпадает 3 · изменено 0 · нет в копии 0", Harness.Log(w));

		// Changing only README.md makes the next plan a single touch row, which shows the plan is
		// recomputed from current contents.
		File.WriteAllText(Path.Combine(source, "README.md"), "changed\n");
		await Run(w, "mirror_plan");
		Assert.Equal(["touch README.md"], Plan(w));
		w.Close();
	}

	[AvaloniaFact]
	public async Task Service_checks_find_secrets_list_reports_and_run_the_hub_checks()
	{
		// A .env file and a token-like assignment are added to the source; both are expected as
		// blocker findings.
		var (source, _) = Pair("checks");
		File.WriteAllText(Path.Combine(source, ".env"), "X=1\n");
		File.WriteAllText(Path.Combine(source, "conf.txt"), "token = 'abcdefghijklmnop'\n");
		var w = await OpenAt("service");
		Assert.Contains("Нажмите «секреты»", Texts(Harness.Find<ListBox>(w, "findings")));

		Key(w, Avalonia.Input.Key.F2);
		await Harness.Until(() => Texts(w).Contains("находок 2"));
		await Harness.Idle(w);
		// The summary badge carries the bad class once findings exist.
		Assert.Contains(w.GetLogicalDescendants().OfType<Border>(), b => b.Classes.Contains("bad") && (b.Child as TextBlock)?.Text == "находок 2");
		var findings = Harness.Find<ListBox>(w, "findings");
		var rows = findings.ItemsSource!.Cast<JsonObject>().ToList();
		// Order() sorts the names, so the check does not depend on scan order.
		Assert.Equal([".env", "conf.txt"], rows.Select(f => f["rel_path"]!.ToString()).Order());
		Assert.All(rows, f => Assert.Equal("blocker", f["severity"]!.ToString()));
		await Harness.Until(() => Texts(findings).Contains("да - уйдёт с push"));
		Assert.Contains(findings.GetLogicalDescendants().OfType<Border>(), b => b.Classes.Contains("pill") && b.Classes.Contains("bad"));
		Assert.Contains("находок 2: блокирующих 2", Harness.Log(w));

		// The scan leaves exactly one safety-source- report; a double tap on the selected report
		// must record it in opened.log with the code: prefix and its full path.
		var reports = Harness.Find<ListBox>(w, "reports");
		var report = reports.ItemsSource!.Cast<FileInfo>().Single();
		Assert.StartsWith("safety-source-", report.Name);
		reports.SelectedItem = report;
		reports.RaiseEvent(new Avalonia.Input.TappedEventArgs(Avalonia.Input.InputElement.DoubleTappedEvent, null!));
		await Harness.Until(() => File.Exists(Opened) && File.ReadAllText(Opened).Contains("code: " + report.FullName));

		// Verify compares against a mirror that was never applied, so page.html counts as changed
		// and some new source files count as missing.
		await Run(w, "check_verify");
		Assert.Contains("совпадает 1 · изменено 1 · нет в копии 2", Harness.Log(w));
		await Run(w, "check_storage");
		Assert.Contains("[OK] projects_root " + Path.Combine(Harness.Root, "projects"), Harness.Log(w));
		await Run(w, "check_blake3");
		// The expected line reports sha256 as the engine, blake3 as unavailable and sha256 as the
		// fallback.
		Assert.Contains("[OK] engine sha256 · blake3 false · fallback sha256", Harness.Log(w));
		w.Close();
	}

	/// <summary>
	/// Log file that tests read to see which command and path an open action recorded.
	/// </summary>
	static string Opened => Path.Combine(Harness.Root, "logs/opened.log");

	[AvaloniaFact]
	public async Task Reserve_bundle_writes_a_file_that_git_clone_reads()
	{
		var folder = Harness.Project("reserve");
		var w = await OpenAt("service");
		await Run(w, "op_bundle");
		// Single throws unless exactly one reserve-*.bundle file exists in backup.
		var bundle = Directory.GetFiles(Path.Combine(Harness.Root, "backup"), "reserve-*.bundle").Single();
		var clone = Path.Combine(Harness.Root, "work", "clone-" + Guid.NewGuid().ToString("N")[..6]);
		// Cloning from the bundle shows that git can read it, and a matching HEAD shows that the
		// bundle holds the project's current commit.
		Harness.Git(Harness.Root, "clone", "-q", bundle, clone);
		Assert.Equal("first", File.ReadAllText(Path.Combine(clone, "readme.txt")).Trim());
		Assert.Equal(Harness.Git(folder, "rev-parse", "HEAD"), Harness.Git(clone, "rev-parse", "HEAD"));
		w.Close();
	}

	[AvaloniaFact]
	public async Task Health_and_settings_run_in_the_layer_and_init_makes_a_repository_once()
	{
		var folder = Harness.Project("health");
		// A known user.name gives the config operations a value they must print.
		Harness.Git(folder, "config", "user.name", "Signer");
		// junk.txt is untracked, so the clean preview must list it as something it would remove.
		File.WriteAllText(Path.Combine(folder, "junk.txt"), "x");
		var w = await OpenAt("service");
		// Each operation is checked by a fragment it must add to the log; op_root must print the
		// project folder itself.
		foreach (var (op, seen) in new[] { ("op_fsck", "git fsck --full"), ("op_gc", "git gc"), ("op_clean_preview", "Would remove junk.txt"),
			("op_config_user", "user.name Signer"), ("op_config_list", "user.name=Signer"), ("op_root", folder) })
		{
			await Run(w, op);
			Assert.Contains(seen, Harness.Log(w));
		}
		// The project is already a repository, so init must refuse with the status message.
		await Run(w, "op_init");
		Assert.Equal("Здесь уже репозиторий.", Harness.Status(w));
		w.Close();

		// A fresh pair's source has no .git, so the repository kind starts as none; init then
		// creates a repository at the source with HEAD on main.
		var (source, _) = Pair("bare");
		w = await OpenAt("service");
		Assert.Equal("none", RepoKind(w));
		await Run(w, "op_init");
		Assert.Equal(source, Harness.Git(source, "rev-parse", "--show-toplevel"));
		Assert.Equal("main", Harness.Git(source, "symbolic-ref", "--short", "HEAD"));
		// The repository kind changes asynchronously after init, so it is polled; a second init
		// must then refuse.
		await Harness.Until(() => RepoKind(w) == "own");
		await Run(w, "op_init");
		Assert.Equal("Здесь уже репозиторий.", Harness.Status(w));
		w.Close();
	}

	[AvaloniaFact]
	public async Task Open_logs_opens_the_project_report_folder()
	{
		Pair("logs");
		var w = await OpenAt("service");
		Harness.Press(w, "open_logs");
		// The expected folder is logs under Harness.Root followed by the project id, which here is
		// also logs.
		await Harness.Until(() => File.Exists(Opened) && File.ReadAllText(Opened).Contains("explorer.exe " + Path.Combine(Harness.Root, "logs", "logs")));
		w.Close();
	}

	/// <summary>Профиль для правил: пишется в config и ставится проекту в реестре.</summary>
	static void UseProfile(string id, JsonObject profile)
	{
		// Any profile with the same id is removed first, so repeated calls replace it rather than
		// adding a duplicate.
		var file = Path.Combine(Harness.Root, "config/projection_profiles.json");
		var all = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
		var list = all["profiles"]!.AsArray();
		foreach (var old in list.Where(p => p!["id"]!.ToString() == profile["id"]!.ToString()).ToList()) list.Remove(old);
		list.Add(profile);
		File.WriteAllText(file, all.ToJsonString());
		// The registry file path comes from the config field of Door's project list; First throws
		// if the id is not registered.
		var registry = Json("projects", "list")["config"]!.ToString();
		var reg = JsonNode.Parse(File.ReadAllText(registry))!.AsObject();
		reg["projects"]!.AsArray().First(p => p!["id"]!.ToString() == id)!["profile"] = profile["id"]!.ToString();
		File.WriteAllText(registry, reg.ToJsonString());
	}

	static void Write(string folder, string rel, string text = "x\n")
	{
		var path = Path.Combine(folder, rel);
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllText(path, text);
	}

	[AvaloniaFact]
	public void Door_profile_lets_through_only_what_its_rules_and_gitignore_allow()
	{
		var (source, mirror) = Pair("rules");
		// The narrow profile includes only *.txt, hides cache, forbids bin, excludes secret*.txt,
		// limits files to 1 MB and compares by hash.
		UseProfile("rules", new JsonObject { ["id"] = "narrow", ["compare_mode"] = "hash", ["mirror"] = false,
			["include_globs"] = new JsonArray("**/*.txt"), ["hide_dirs"] = new JsonArray("cache"), ["forbidden_dirs"] = new JsonArray("bin"),
			["exclude_globs"] = new JsonArray("secret*.txt"), ["max_file_mb"] = 1 });
		foreach (var rel in new[] { "a.txt", "sub/b.txt", "c.py", "secret1.txt", "cache/x.txt", "bin/y.txt", "ignored.txt", "build/z.txt" })
			Write(source, rel);
		Write(source, ".gitignore", "ignored.txt\nbuild/\n");
		// SetLength makes a 2 MB file without writing any data, which puts it over the 1 MB limit.
		using (var big = File.Create(Path.Combine(source, "big.txt"))) big.SetLength(2 * 1024 * 1024);
		// Door reports the project's profile as narrow, which confirms the registry edit took
		// effect.
		Assert.Equal("narrow", Json("profile", "rules")["profile"]!["id"]!.ToString());

		var plan = Json("mirror", "plan", "rules")["result"]!;
		Assert.Equal(["copy a.txt", "copy sub/b.txt"], plan["items"]!.AsArray().Select(i => i!["action"] + " " + i["rel_path"]));
		var scan = plan["summary"]!["source_scan"]!;
		// Traced counts: a.txt and sub/b.txt pass; README.md, page.html, about.html, c.py and
		// .gitignore fail the include (5); secret1.txt is excluded (1); big.txt is over size (1);
		// ignored.txt and build/ are gitignored (2); cache and bin are skipped directories (2).
		foreach (var (key, n) in new[] { ("files", 2), ("skipped_by_include", 5), ("skipped_by_exclude", 1), ("skipped_by_size", 1),
			("skipped_by_gitignore", 2), ("skipped_dirs", 2) })
			Assert.True(n == (int)scan[key]!, key + " " + scan[key]);
		// Planning does not remove the mirror's committed files.
		Assert.True(File.Exists(Path.Combine(mirror, "README.md")));
	}

	[AvaloniaFact]
	public void Door_plan_copies_updates_deletes_extras_and_apply_writes_only_with_apply()
	{
		var (source, mirror) = Pair("actions");
		// old.txt exists only in the mirror, so the plan deletes it; node_modules is expected to
		// be left out on both sides.
		Write(mirror, "old.txt");
		Write(mirror, "node_modules/kept.js");
		Write(source, "node_modules/skip.js");
		var plan = Json("mirror", "plan", "actions");
		Assert.StartsWith(Path.Combine(Harness.Root, "logs", "actions", "mirror-plan-"), plan["report"]!.ToString());
		// Rows come in the order same, copy, touch, delete, covering every action a plan can
		// produce here.
		Assert.Equal(["same README.md", "copy about.html", "touch page.html", "delete old.txt"],
			plan["result"]!["items"]!.AsArray().Select(i => i!["action"] + " " + i["rel_path"]));

		// .git/HEAD is read before apply and compared afterwards, which shows apply leaves the
		// mirror's git metadata alone.
		var head = File.ReadAllText(Path.Combine(mirror, ".git/HEAD"));
		Json("mirror", "apply", "actions", "--dry-run");
		Assert.True(File.Exists(Path.Combine(mirror, "old.txt")));
		Assert.False(File.Exists(Path.Combine(mirror, "about.html")));

		// The counts are 1, 1, 1: about.html copied, page.html updated and old.txt deleted.
		var done = Json("mirror", "apply", "actions", "--apply")["result"]!["summary"]!;
		Assert.Equal((1, 1, 1), ((int)done["copied"]!, (int)done["updated"]!, (int)done["deleted"]!));
		Assert.False(File.Exists(Path.Combine(mirror, "old.txt")));
		Assert.Equal(File.ReadAllText(Path.Combine(source, "page.html")), File.ReadAllText(Path.Combine(mirror, "page.html")));
		// kept.js survives in the mirror, skip.js is not copied, and the source keeps its own
		// copy.
		Assert.True(File.Exists(Path.Combine(mirror, "node_modules/kept.js")));
		Assert.False(File.Exists(Path.Combine(mirror, "node_modules/skip.js")));
		Assert.Equal(head, File.ReadAllText(Path.Combine(mirror, ".git/HEAD")));
		Assert.True(File.Exists(Path.Combine(source, "node_modules/skip.js")));
		// Passing both flags together returns an error object instead of running.
		Assert.Equal("usage: --apply или --dry-run, не оба",
			Json("mirror", "apply", "actions", "--apply", "--dry-run")["error"]!.ToString());
	}

	[AvaloniaTheory]
	[InlineData("", true, "same", 3, 0, 0, 0)]
	[InlineData("change", true, "differs", 2, 1, 0, 0)]
	[InlineData("remove", true, "differs", 2, 0, 1, 0)]
	[InlineData("extra", true, "differs", 3, 0, 0, 1)]
	[InlineData("extra", false, "same", 3, 0, 0, 1)]
	public void Door_verify_tells_same_from_differs(string edit, bool exact, string verdict, int same, int changed, int missing, int extra)
	{
		// Each case gets its own project id in the shared registry through a random suffix.
		var id = "verify-" + Guid.NewGuid().ToString("N")[..4];
		var (_, mirror) = Pair(id);
		// The adds profile includes everything with mirror set to false; the extra-file case with
		// it keeps the verdict same while still counting the extra file.
		if (!exact) UseProfile(id, new JsonObject { ["id"] = "adds", ["mirror"] = exact, ["include_globs"] = new JsonArray("**") });
		Json("mirror", "apply", id, "--apply");
		if (edit == "change") Write(mirror, "page.html", "other\n");
		if (edit == "remove") File.Delete(Path.Combine(mirror, "page.html"));
		if (edit == "extra") Write(mirror, "more/extra.txt");
		// After a full apply all three files match, so same is 3; a change or a removal moves
		// page.html out of same, and an extra file only adds to extra.
		var answer = Json("mirror", "verify", id);
		var s = answer["result"]!["summary"]!;
		Assert.Equal(verdict, answer["result"]!["verdict"]!.ToString());
		// ok is true exactly when the verdict is same.
		Assert.Equal(verdict == "same", (bool)answer["ok"]!);
		Assert.Equal((same, changed, missing, extra), ((int)s["same"]!, (int)s["changed"]!, (int)s["missing"]!, (int)s["extra"]!));
	}
}
