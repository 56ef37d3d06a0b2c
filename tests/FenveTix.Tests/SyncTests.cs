/*
 * Headless UI tests for the sync section. They build real git repositories and bare remotes on
 * disk, open the main window and press its controls. Private state is read by reflection to check
 * remote rows, distances, the badge, the coach text and the remote address form. Bare makes a
 * remote, OpenSync waits until the remotes list has rows, and Rows turns the list's private items
 * into a local record. Type runs the dispatcher queue so change handlers have seen the text before
 * anything is read. Each test opens its own window and closes it at the end.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace FenveTix.Tests;

public class SyncTests
{
	/// <summary>A bare repository on this machine that serves as the remote.</summary>
	static string Bare()
	{
		// The six-character random suffix keeps bare remotes apart under the shared work folder,
		// so a test that calls Bare twice gets two separate remotes.
		var dir = Path.Combine(Harness.Root, "work", "remote-" + Guid.NewGuid().ToString("N")[..6] + ".git");
		Directory.CreateDirectory(dir);
		// -b main makes main the default branch, matching the branch the tests push and later read
		// back with rev-parse main.
		Harness.Git(dir, "init", "-q", "--bare", "-b", "main");
		return dir;
	}

	static async Task<MainWindow> OpenSync()
	{
		var w = await Harness.Open();
		Harness.Press(w, "section_sync");
		// The list fills asynchronously. The empty-note row also counts, so this waits for the
		// first load whether or not remotes exist.
		await Harness.Until(() => Rows(w).Count > 0);
		return w;
	}

	/// <summary>
	/// Distance is compared as (ahead, behind): one unpushed local commit reads (1, 0), one fetched
	/// remote commit reads (0, 1). Null means no comparison exists.
	/// </summary>
	record Row(string Name, string Fetch, string Kind, string Provider, (int, int)? Distance);

	/// <summary>The rows the remotes list holds (the list's own row type is private to the window).</summary>
	static List<Row> Rows(Window w) => (Harness.Find<ListBox>(w, "remotes").ItemsSource?.Cast<object>() ?? []).Select(r =>
	{
		// Reads a public field of the row by name. A renamed or missing field makes GetField
		// return null, and the ! turns that into an exception rather than a silent empty value.
		object? F(string name) => r.GetType().GetField(name)!.GetValue(r);
		return new Row((string)F("Name")!, (string)F("Fetch")!, (string)F("Kind")!, (string)F("Provider")!, ((int, int)?)F("Distance"));
	}).ToList();

	/// <summary>
	/// First throws when no row has this name, so callers wait with Until wherever the row may not
	/// be loaded yet.
	/// </summary>
	static Row Remote(Window w, string name) => Rows(w).First(r => r.Name == name);

	/// <summary>
	/// Matches on the "chip" class and exact string content, and raises Click directly. No pointer
	/// input is simulated, and the handlers run before this returns.
	/// </summary>
	static void Chip(Window w, string label) => w.GetLogicalDescendants().OfType<ToggleButton>()
		.First(c => c.Classes.Contains("chip") && c.Content as string == label).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

	/// <summary>Types into a field; TextBox raises TextChanged after the text lands, so the queue is run.</summary>
	static void Type(Window w, string id, string text)
	{
		Harness.Find<TextBox>(w, id).Text = text;
		Dispatcher.UIThread.RunJobs();
	}

	/// <summary>
	/// The built address lives in a private TextBlock field of the window. A null Text is read as
	/// empty so string asserts still work.
	/// </summary>
	static string Built(Window w) => ((TextBlock)typeof(MainWindow).GetField("_builtUrl", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w)!).Text ?? "";

	/// <summary>Every text the window shows, joined.</summary>
	static string Texts(Window w) => string.Join("\n", w.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));

	/// <summary>
	/// The badge is a Border beside the section_sync toggle in the same panel. The first Border's
	/// text counts only while it is visible, so a hidden badge reads as an empty string.
	/// </summary>
	static string Badge(Window w) => ((Panel)Harness.Find<ToggleButton>(w, "section_sync").Parent!).Children.OfType<Border>()
		.Select(b => b.IsVisible ? ((TextBlock)b.Child!).Text : "").First() ?? "";

	static string Coach(Window w) => w.FindControl<TextBlock>("CoachText")!.Text ?? "";

	/// <summary>
	/// The push button's label is split over several TextBlocks. Joining them with spaces lets
	/// "PUSH ↑1" be matched as one string.
	/// </summary>
	static string PushLabel(Window w) => string.Join(" ", Harness.Find<Button>(w, "op_push").GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));

	static void Commit(string folder, string file)
	{
		// The file's content and the commit message are both the file name, so every commit made
		// through this helper changes something and is easy to spot in logs.
		File.WriteAllText(Path.Combine(folder, file), file + "\n");
		Harness.Git(folder, "add", ".");
		Harness.Git(folder, "commit", "-q", "-m", file);
	}

	[AvaloniaFact]
	public async Task Remotes_list_shows_the_empty_note_then_the_remote_with_its_distance()
	{
		var folder = Harness.Project();
		var w = await OpenSync();
		// With no remotes, the list holds a single placeholder row: its Name is empty and its
		// Fetch column carries the note.
		Assert.Equal("", Rows(w).Single().Name);
		Assert.Contains("Remote ещё нет", Rows(w).Single().Fetch);

		var bare = Bare();
		Harness.Git(folder, "remote", "add", "origin", bare);
		// -u sets the upstream. The commit made after this push then leaves the branch one ahead,
		// which the row must show as (1, 0).
		Harness.Git(folder, "push", "-q", "-u", "origin", "main");
		Commit(folder, "second.txt");
		// op_remotes reloads the list and logs git remote -v, asserted below.
		Harness.Press(w, "op_remotes");
		await Harness.Idle(w);
		await Harness.Until(() => Rows(w).Any(r => r.Name == "origin" && r.Distance == (1, 0)));
		var origin = Remote(w, "origin");
		// A plain path remote is of kind FILE and has no provider.
		Assert.Equal((bare, "FILE", ""), (origin.Fetch, origin.Kind, origin.Provider));
		Assert.Contains("git remote -v", Harness.Log(w));
		w.Close();
	}

	[AvaloniaFact]
	public async Task Remote_kind_and_provider_follow_the_address()
	{
		var folder = Harness.Project();
		var cases = new (string Url, string Kind, string Provider)[]
		{
			("git@github.com:me/app.git", "SSH", "github"),
			("https://github.com/me/app.git", "HTTPS", "github"),
			("HTTP://gitlab.example.org/me/app.git", "HTTPS", "gitlab"),
			("ssh://git@codeberg.org:2222/me/app.git", "SSH", "codeberg"),
			("git@git.example.org:me/app.git", "SSH", "forgejo"),
			("https://git.example.org/me/app.git", "HTTPS", "forgejo"),
			("file:///srv/git/app.git", "FILE", ""),
			("/srv/git/app.git", "FILE", ""),
			("../app.git", "FILE", ""),
			(@"C:\repos\app.git", "FILE", ""),
		};
		// Remotes r0 to r9 are added before the window opens, so the first load already sees all
		// ten.
		for (int i = 0; i < cases.Length; i++) Harness.Git(folder, "remote", "add", "r" + i, cases[i].Url);
		var w = await OpenSync();
		// OpenSync only waits for one row, so this waits for all of them.
		await Harness.Until(() => Rows(w).Count == cases.Length);
		for (int i = 0; i < cases.Length; i++)
		{
			var row = Remote(w, "r" + i);
			Assert.Equal((cases[i].Url, cases[i].Kind, cases[i].Provider), (row.Fetch, row.Kind, row.Provider));
			// Ветки этого remote не забраны: расстояния нет, а не ↑0 ↓0
			Assert.Null(row.Distance);
		}
		w.Close();
	}

	[AvaloniaFact]
	public async Task Fetch_by_F2_and_from_the_row_then_pull_brings_the_remote_commit()
	{
		var folder = Harness.Project();
		var bare = Bare();
		Harness.Git(folder, "remote", "add", "origin", bare);
		Harness.Git(folder, "push", "-q", "-u", "origin", "main");
		// A second clone plays another machine. Its pushed commit reaches the bare remote, so once
		// fetched the project is one commit behind.
		var other = Path.Combine(Harness.Root, "work", "other-" + Guid.NewGuid().ToString("N")[..6]);
		Harness.Git(Harness.Root, "clone", "-q", bare, other);
		Commit(other, "theirs.txt");
		Harness.Git(other, "push", "-q", "origin", "main");
		var w = await OpenSync();
		// Before any fetch the remote-tracking ref still equals local main, so the distance is (0,
		// 0), not (0, 1).
		Assert.Equal((0, 0), Remote(w, "origin").Distance);

		w.KeyPressQwerty(PhysicalKey.F2, RawInputModifiers.None);
		await Harness.Idle(w);
		await Harness.Until(() => Remote(w, "origin").Distance == (0, 1));
		Assert.Contains("git fetch --all --prune", Harness.Log(w));
		// After the fetch, the badge shows the behind count with ↓ and the coach text points to
		// pull.
		await Harness.Until(() => Badge(w) == "↓1");
		Assert.Contains("pull", Coach(w));

		// Fetch одного remote - кнопкой его строки
		var list = Harness.Find<ListBox>(w, "remotes");
		// Only origin exists, so the first button in the list's visual tree is its row's fetch
		// button, which fetches just that remote.
		list.GetVisualDescendants().OfType<Button>().First().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		await Harness.Idle(w);
		Assert.Contains("git fetch --prune origin", Harness.Log(w));

		Harness.Press(w, "op_pull");
		await Harness.Idle(w);
		// Pull is fast-forward only, against the remote and branch that main tracks.
		Assert.Contains("git pull --ff-only origin main", Harness.Log(w));
		Assert.True(File.Exists(Path.Combine(folder, "theirs.txt")));
		// Once the remote commit is merged, both the distance and the badge clear.
		await Harness.Until(() => Remote(w, "origin").Distance == (0, 0) && Badge(w) == "");
		w.Close();
	}

	[AvaloniaFact]
	public async Task Push_shows_the_lead_and_push_to_every_remote_runs_a_step_each()
	{
		var folder = Harness.Project();
		// Two bare remotes, but only origin becomes the upstream of main.
		var (origin, backup) = (Bare(), Bare());
		Harness.Git(folder, "remote", "add", "origin", origin);
		Harness.Git(folder, "remote", "add", "backup", backup);
		Harness.Git(folder, "push", "-q", "-u", "origin", "main");
		Commit(folder, "mine.txt");
		var w = await OpenSync();
		// The one unpushed commit shows in three places: the push label, the badge and the coach
		// text.
		Assert.Contains("PUSH ↑1", PushLabel(w));
		Assert.Equal("↑1", Badge(w));
		Assert.Contains("СИНХРОНИЗАЦИЯ → PUSH", Coach(w));

		Harness.Press(w, "op_push");
		await Harness.Idle(w);
		var head = Harness.Git(folder, "rev-parse", "HEAD");
		// A plain push goes to the upstream. It is checked by comparing local HEAD with main in
		// the bare repository.
		Assert.Equal(head, Harness.Git(origin, "rev-parse", "main"));
		await Harness.Until(() => Badge(w) == "" && Remote(w, "origin").Distance == (0, 0));
		Assert.Contains("Всё закоммичено и отправлено", Coach(w));
		Assert.DoesNotContain("↑", PushLabel(w));

		Commit(folder, "more.txt");
		// Push-to-all runs one logged step per remote. backup receives main even though it was
		// never pushed to before.
		Harness.Press(w, "op_push_all");
		await Harness.Idle(w);
		head = Harness.Git(folder, "rev-parse", "HEAD");
		Assert.Equal(head, Harness.Git(origin, "rev-parse", "main"));
		Assert.Equal(head, Harness.Git(backup, "rev-parse", "main"));
		Assert.Contains("git push → origin", Harness.Log(w));
		Assert.Contains("git push → backup", Harness.Log(w));
		w.Close();
	}

	[AvaloniaFact]
	public async Task Form_builds_the_address_refuses_an_empty_owner_and_adds_the_remote()
	{
		var folder = Harness.Project();
		var w = await OpenSync();
		// GitHub with SSH is chosen and only the repository is typed, so the built text must not
		// yet be an address.
		Chip(w, "GitHub"); Chip(w, "SSH");
		Type(w, "remote_repo", "app");
		Assert.DoesNotContain("://", Built(w));
		Harness.Press(w, "remote_add");
		// Adding is refused with a status message, and git remote prints nothing, so no remote was
		// created.
		Assert.Contains("Впишите владельца", Harness.Status(w));
		Assert.Equal("", Harness.Git(folder, "remote"));

		Type(w, "remote_owner", "me");
		// GitHub over SSH uses the scp-like user@host:owner/repo.git form.
		Assert.Equal("git@github.com:me/app.git", Built(w));
		Harness.Press(w, "remote_add");
		await Harness.Idle(w);
		// The first remote added from the form is named origin.
		Assert.Equal("git@github.com:me/app.git", Harness.Git(folder, "remote", "get-url", "origin"));
		await Harness.Until(() => Rows(w).Any(r => r.Name == "origin" && r.Kind == "SSH" && r.Provider == "github"));
		w.Close();
	}

	[AvaloniaFact]
	public async Task Address_builder_follows_platform_kind_server_and_port()
	{
		Harness.Project();
		var w = await OpenSync();
		var cases = new (string Platform, string Kind, string Server, string Port, string Owner, string Repo, string Url)[]
		{
			("GitHub", "HTTPS", "", "", "me", "app", "https://github.com/me/app.git"),
			("GitLab", "SSH", "", "", " me/ ", "app.git", "git@gitlab.com:me/app.git"),
			("Codeberg", "HTTPS", "", "", "me", "app", "https://codeberg.org/me/app.git"),
			("Forgejo", "SSH", "git.example.org", "2222", "me", "app", "ssh://git@git.example.org:2222/me/app.git"),
			("Forgejo", "SSH", "git.example.org", "22", "me", "app", "git@git.example.org:me/app.git"),
			("Gitea", "HTTPS", "https://git.example.org/", "2222", "me", "app", "https://git.example.org/me/app.git"),
			("свой сервер", "SSH", "", "", "me", "app", ""),
		};
		foreach (var c in cases)
		{
			// Every chip and field is set on each pass, to empty when the case has no value, so
			// nothing from the previous case leaks into the next.
			Chip(w, c.Platform); Chip(w, c.Kind);
			Type(w, "remote_server", c.Server);
			Type(w, "remote_port", c.Port);
			Type(w, "remote_owner", c.Owner);
			Type(w, "remote_repo", c.Repo);
			Assert.Equal(c.Url.Length > 0 ? c.Url : "соберётся, когда впишете владельца и репозиторий", Built(w));
			// Сервер и порт видны лишь у своего сервера, порт - лишь для SSH
			bool own = c.Platform is "Forgejo" or "Gitea" or "свой сервер";
			Assert.Equal(own, ((Control)Harness.Find<TextBox>(w, "remote_server").Parent!).IsVisible);
			Assert.Equal(own && c.Kind == "SSH", ((Control)Harness.Find<TextBox>(w, "remote_port").Parent!).IsVisible);
		}
		w.Close();
	}

	[AvaloniaFact]
	public async Task Access_column_follows_platform_and_kind_with_this_machines_facts()
	{
		Harness.Project();
		// HOME is saved so the finally block can restore it for the tests that follow. The fake
		// home holds one public key.
		var home = Environment.GetEnvironmentVariable("HOME");
		var fake = Path.Combine(Harness.Root, "home-" + Guid.NewGuid().ToString("N")[..6]);
		Directory.CreateDirectory(Path.Combine(fake, ".ssh"));
		var key = Path.Combine(fake, ".ssh", "id_test.pub");
		File.WriteAllText(key, "ssh-ed25519 AAAATEST me@here\n");
		// Whether gh exists comes from the tools report, so the expected sentence matches the
		// machine running the test.
		bool gh = Harness.Door("tools").Contains("\"gh\": {\n  \"found\": true");
		var w = await Harness.Open();
		try
		{
			// HOME changes before the section is opened, so the access column built for it lists
			// the fake key path.
			Environment.SetEnvironmentVariable("HOME", fake);
			Harness.Press(w, "section_sync");
			Chip(w, "GitHub"); Chip(w, "SSH");
			var text = Texts(w);
			Assert.Contains("ДОСТУП · GitHub · SSH", text);
			Assert.Contains(key, text);
			Assert.Contains("Settings → SSH and GPG keys", text);
			Assert.Contains(gh ? "gh есть на этой машине" : "gh на этой машине не найден", text);

			// Switching to HTTPS replaces the key advice with credential.helper advice, and the
			// key path disappears.
			Chip(w, "HTTPS");
			text = Texts(w);
			Assert.Contains("ДОСТУП · GitHub · HTTPS", text);
			Assert.Contains("credential.helper", text);
			Assert.DoesNotContain(key, text);

			Chip(w, "GitLab");
			text = Texts(w);
			Assert.Contains("ДОСТУП · GitLab · HTTPS", text);
			Assert.Contains("glab", text);

			// With .ssh removed, choosing SSH again rebuilds the column, which now reports that no
			// keys exist.
			Directory.Delete(Path.Combine(fake, ".ssh"), true);
			Chip(w, "SSH");
			Assert.Contains("Ключей SSH в ~/.ssh нет", Texts(w));
		}
		finally { Environment.SetEnvironmentVariable("HOME", home); }
		w.Close();
	}
}
