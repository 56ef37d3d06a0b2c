/*
 * Tests window-wide behaviour: language switching, looks, the settings and about sheets, layer
 * chips, the tools row, window geometry, the screenshot run and the one-window claim. Lang,
 * Settings.Load and App.SetSizes are also checked without a window. Persistence goes through
 * window_settings.json next to the test binaries, read back with Settings.Load or by Reopen, which
 * builds a new window over the saved file. Text checks use Shown, which gathers every string
 * outside the terminal pages.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using FenveTix.Controls;
using FenveTix.Core;

namespace FenveTix.Tests;

public class WindowTests
{
	/// <summary>
	/// Tests write this file directly to feed Settings.Load.
	/// </summary>
	static string SettingsFile => Path.Combine(AppContext.BaseDirectory, "window_settings.json");

	static string OpenedLog => Path.Combine(Harness.Root, "logs/opened.log");

	static string Opened => File.Exists(OpenedLog) ? File.ReadAllText(OpenedLog) : "";

	/// <summary>A restart: a new window over the settings file the last one saved.</summary>
	static async Task<MainWindow> Reopen()
	{
		var window = new MainWindow();
		window.Show();
		// The saved language may be English, so either ready word is accepted. The 60 s bound
		// covers a slow first load.
		await Harness.Until(() => Harness.Status(window).StartsWith("Готово") || Harness.Status(window).StartsWith("Done"), 60000);
		await Harness.Idle(window);
		return window;
	}

	static T Named<T>(Window w, string name) where T : Control => w.FindControl<T>(name)!;

	/// <summary>
	/// MenuItem has its own Click event, and every other clickable control here takes
	/// Button.ClickEvent.
	/// </summary>
	static void Click(Control c) => c.RaiseEvent(new RoutedEventArgs(c is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

	static void Key(Window w, Key key) => w.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key });

	/// <summary>Every text shown outside the terminal: blocks, button words, hints and tips.</summary>
	static IEnumerable<string> Shown(Visual root) => root.GetVisualDescendants().Concat(root.GetLogicalDescendants()).OfType<Control>()
		.Where(c => c.FindAncestorOfType<LogPage>() is null && c is not LogPage)
		.SelectMany(c => new[] { (c as TextBlock)?.Text, (c as ContentControl)?.Content as string, (c as TextBox)?.PlaceholderText, ToolTip.GetTip(c) as string })
		.OfType<string>();

	/// <summary>
	/// Ё and ё lie outside the А to я range, so they are listed on their own.
	/// </summary>
	static bool Russian(string text) => text.Any(ch => ch is >= 'А' and <= 'я' or 'Ё' or 'ё');

	/// <summary>
	/// Matches exact string content. First throws when no chip has the label.
	/// </summary>
	static T Chip<T>(Control root, string label) where T : Control => root.GetLogicalDescendants().OfType<T>()
		.First(c => (c as ContentControl)?.Content as string == label);

	[AvaloniaFact]
	public async Task Language_switch_turns_the_whole_window_english_and_back_and_survives_restart()
	{
		Harness.Project();
		var w = await Harness.Open();
		Harness.Press(w, "section_branches");
		await Harness.Idle(w);
		// Switching the language rebuilds the open page, so the wait lasts until the branches list
		// is filled again.
		Click(Named<ToggleButton>(w, "LangEn"));
		// Открытая страница собирается заново и снова заполняет свой список.
		await Harness.Until(() => Harness.Find<ListBox>(w, "branches").ItemsSource?.Cast<object>().Any() == true);
		Harness.Press(w, "sheet_settings");
		Assert.Equal("en", Lang.Code);
		Assert.True(Named<ToggleButton>(w, "LangEn").IsChecked);
		Assert.StartsWith("Done", Harness.Status(w));
		Assert.Contains("SIZES", Shown(w));
		// After the switch, no Cyrillic text may remain anywhere outside the terminal.
		Assert.Empty(Shown(w).Where(Russian).Distinct());
		Harness.Press(w, "sheet_settings");
		// Every section is opened and checked, ending on changes.
		foreach (var section in new[] { "history", "branches", "sync", "mirror", "projects", "service", "changes" })
		{
			Harness.Press(w, "section_" + section);
			await Harness.Idle(w);
			Assert.Empty(Shown(w).Where(Russian).Distinct());
		}
		w.Close();

		// The new window reads the saved language, en, at start.
		w = await Reopen();
		Assert.Equal("en", Lang.Code);
		Assert.Contains("CHANGES", Shown(Harness.Find<ToggleButton>(w, "section_changes")));
		Click(Named<ToggleButton>(w, "LangRu"));
		Assert.Contains("ИЗМЕНЕНИЯ", Shown(Harness.Find<ToggleButton>(w, "section_changes")));
		Assert.True(Named<ToggleButton>(w, "LangRu").IsChecked);
		Assert.False(Named<ToggleButton>(w, "LangEn").IsChecked);
		w.Close();
	}

	[AvaloniaFact]
	public async Task Each_look_repaints_the_terminal_and_is_saved()
	{
		Harness.Project();
		var w = await Harness.Open();
		// The verdict run from the start-up git status serves as the probe: its colour must follow
		// every look.
		var run = w.FindControl<StackPanel>("LogPages")!.Children.OfType<LogPage>().SelectMany(p => p.Inlines!.OfType<Avalonia.Controls.Documents.Run>())
			.First(r => r.Text!.StartsWith("===== OK"));
		var seen = new HashSet<Color>();
		foreach (var (item, look) in new[] { ("ThemeLight", "light"), ("ThemeDark", "dark"), ("ThemeCode", "codedark"), ("ThemeVault", "vault") })
		{
			Click(Named<MenuItem>(w, item));
			// App.Variant maps the look to a theme variant. Only vault also puts a class on the
			// window.
			Assert.Equal(App.Variant(look), Application.Current!.RequestedThemeVariant);
			Assert.Equal(look == "vault", w.Classes.Contains("vault"));
			Assert.True(Named<MenuItem>(w, item).IsChecked);
			// Waits until the existing run has taken the new theme's LogGood colour.
			await Harness.Until(() => ((ISolidColorBrush)run.Foreground!).Color == ((ISolidColorBrush)App.Ink("LogGood")).Color);
			seen.Add(((ISolidColorBrush)App.Ink("AppBg")).Color);
			// Each look is saved as soon as it is chosen.
			Assert.Equal(look, Settings.Load().Look);
		}
		// Четыре вида - четыре разных фона.
		Assert.Equal(4, seen.Count);
		w.Close();
	}

	[AvaloniaFact]
	public async Task Settings_sheet_changes_sizes_and_switches_and_shows_real_files()
	{
		Harness.Project();
		var w = await Harness.Open();
		// Sizes are reset first, so "usual" is the zero-shift base size whatever earlier tests
		// left.
		App.SetSizes(0, Settings.UsualLogSize);
		var usual = App.SizeOf("FontBase", 0);
		Harness.Press(w, "sheet_settings");
		var sheet = Named<StackPanel>(w, "SheetBody");
		Assert.True(Named<Border>(w, "SheetHost").IsVisible);
		Click(Chip<ToggleButton>(sheet, "ещё крупнее"));
		// This chip adds 2 to the base font size.
		Assert.Equal(usual + 2, App.SizeOf("FontBase", 0));
		// The log size chip is labelled with a decimal comma, 12,5, and sets 12.5.
		Click(Chip<ToggleButton>(sheet, "12,5"));
		Assert.Equal(12.5, App.SizeOf("FontLog", 0));
		Assert.Equal((2.0, 12.5), (Settings.Load().UiShift, Settings.Load().LogSize));
		Assert.True(Chip<ToggleButton>(sheet, "ещё крупнее").IsChecked);

		var boxes = sheet.GetLogicalDescendants().OfType<CheckBox>().ToList();
		// The checkboxes are taken by order: the first is typed confirmation, the second
		// explanations. Each change is saved at once.
		boxes[0].IsChecked = false;
		Assert.False(Settings.Load().TypedConfirm);
		boxes[1].IsChecked = false;
		// Clearing the explanations checkbox also clears the toolbar ExplainButton.
		Assert.False(Named<ToggleButton>(w, "ExplainButton").IsChecked);
		Assert.False(Settings.Load().Explain);

		var shown = Shown(sheet).ToList();
		// The sheet shows the real paths of the files in use.
		Assert.Contains(SettingsFile, shown);
		Assert.Contains(Path.Combine(Harness.Root, "projects", "hub_projects.json"), shown);
		Assert.Contains(Path.Combine(Harness.Root, "config", "projection_profiles.json"), shown);
		Assert.Contains(Path.Combine(Harness.Root, "logs"), shown);

		// Escape closes the sheet and shows the zones again. SheetClose does the same.
		Key(w, Avalonia.Input.Key.Escape);
		Assert.False(Named<Border>(w, "SheetHost").IsVisible);
		Assert.True(Named<Grid>(w, "Zones").IsVisible);
		Harness.Press(w, "sheet_settings");
		Click(Named<Button>(w, "SheetClose"));
		Assert.False(Named<Border>(w, "SheetHost").IsVisible);
		// The usual sizes are restored, so later tests start from the base.
		App.SetSizes(0, Settings.UsualLogSize);
		w.Close();
	}

	[AvaloniaFact]
	public async Task About_sheet_from_the_title_shows_facts_and_links_open_through_the_url_handler()
	{
		Harness.Project();
		var w = await Harness.Open();
		Harness.Press(w, "title_about");
		Assert.True(Named<ToggleButton>(w, "SheetAbout").IsChecked);
		var sheet = Named<StackPanel>(w, "SheetBody");
		var shown = Shown(sheet).ToList();
		// The version comes from Paths.Version, and the operation count from Canon.All.Count.
		Assert.Contains("FENVETIX v" + Paths.Version, shown);
		Assert.Contains(Harness.Root, shown);
		Assert.Contains(Path.Combine(Harness.Root, "hub_cli.cmd") + "  (hub_cli.cmd --help)", shown);
		Assert.Contains(shown, s => s.StartsWith(Canon.All.Count + " операций"));
		// Lines are counted before the clicks, so only the four new entries are waited for.
		var before = Opened.Split('\n').Length;
		foreach (var site in new[] { "PRIVEDOR.EXAMPLE", "BRITEREL.EXAMPLE", "GITHUB", "PAGES.PRIVEDOR.EXAMPLE" })
			Click(Chip<Button>(sheet, site));
		await Harness.Until(() => Opened.Split('\n').Length - before >= 4);
		foreach (var url in new[] { "https://privedor.example/", "https://briterel.example/downloads/hub-manager",
			"https://github.com/Privedor/hub-manager", "https://pages.privedor.example/projects/hub-manager/" })
			Assert.Contains("xdg-open " + url + "\n", Opened);
		// Pressing title_about again closes the sheet.
		Harness.Press(w, "title_about");
		Assert.False(Named<Border>(w, "SheetHost").IsVisible);
		w.Close();
	}

	[AvaloniaFact]
	public async Task Layer_chips_switch_the_folder_and_the_openers_get_it()
	{
		var source = Harness.Project("layers");
		var mirror = source + "-mirror";
		Harness.Git(Path.GetDirectoryName(source)!, "clone", "-q", source, mirror);
		File.WriteAllText(Path.Combine(mirror, "extra.txt"), "x\n");
		Harness.Git(mirror, "add", ".");
		Harness.Git(mirror, "commit", "-q", "-m", "ahead");
		// The mirror is a clone with one extra commit, registered next to its source as the
		// project's mirror layer.
		Harness.Door("projects", "set", "layers", "--source", source, "--mirror", mirror, "--branch", "main");
		var w = await Harness.Open();
		Assert.Equal(source, Named<TextBlock>(w, "LayerPath").Text);
		var chip = Harness.Find<ToggleButton>(w, "layer_mirror");
		// The mirror chip shows its branch and ↑1 for the extra commit.
		Assert.Contains("main", Shown(chip));
		Assert.Contains("↑1", Shown(chip));
		Click(chip);
		await Harness.Until(() => Named<TextBlock>(w, "LayerPath").Text == mirror);
		await Harness.Idle(w);
		Assert.True(Harness.Find<ToggleButton>(w, "layer_mirror").IsChecked);
		// The chosen layer is saved.
		Assert.Equal("mirror", Settings.Load().Layer);
		Harness.Press(w, "open_folder");
		Harness.Press(w, "open_code");
		Harness.Press(w, "open_terminal");
		// All three openers get the mirror path: the folder, the editor, and a terminal that runs
		// a short status.
		await Harness.Until(() => Opened.Contains("explorer.exe " + mirror + "\n") && Opened.Contains("code: " + mirror + "\n")
			&& Opened.Contains($"terminal in {mirror}: git status --short --branch"));
		// Switching back to source and waiting leaves the window idle before it closes.
		Click(Harness.Find<ToggleButton>(w, "layer_source"));
		await Harness.Until(() => Named<TextBlock>(w, "LayerPath").Text == source);
		await Harness.Idle(w);
		w.Close();
	}

	[AvaloniaFact]
	public async Task Tools_legend_coach_and_page_keys()
	{
		var repo = Harness.Project();
		File.WriteAllText(Path.Combine(repo, "readme.txt"), "changed\n");
		var w = await Harness.Open();
		var tools = Named<Views.FitRow>(w, "ToolRow");
		// The tools row fills asynchronously, so the wait lasts until all five entries are there.
		await Harness.Until(() => tools.Children.Count == 5);
		var facts = Shown(tools).ToList();
		Assert.Contains(facts, f => f.StartsWith("git 2."));
		Assert.Contains("gh —", facts);
		Assert.Contains("gh не найден на этой машине.", facts);
		// Entries with a space are hint text and are filtered out, leaving the four legend words
		// in order.
		Assert.Equal(["читает", "меняет", "сеть", "опасно"], Shown(Named<StackPanel>(w, "RiskLegend")).Where(t => !t.Contains(' ')).Distinct());
		// The changed readme.txt makes the coach report one modified file and no new ones.
		Assert.StartsWith("Изменено 1, новых 0", Named<TextBlock>(w, "CoachText").Text);

		Harness.Press(w, "section_branches");
		await Harness.Idle(w);
		Harness.Find<TextBox>(w, "branch_new").Text = "feature/keys";
		// Пока открыт лист, клавиши страницы молчат.
		Harness.Press(w, "sheet_about");
		// With a sheet open, F7 does nothing. The 300 ms pause gives a wrongly started step time
		// to show up.
		Key(w, Avalonia.Input.Key.F7);
		await Task.Delay(300);
		Assert.DoesNotContain("feature/keys", Harness.Git(repo, "branch"));
		Harness.Press(w, "sheet_about");
		Key(w, Avalonia.Input.Key.F7);
		await Harness.Idle(w);
		// With the sheet closed, F7 creates and checks out the branch typed into branch_new.
		Assert.Equal("feature/keys", Harness.Git(repo, "branch", "--show-current"));
		w.Close();
	}

	[AvaloniaFact]
	public async Task Window_size_and_terminal_width_survive_restart()
	{
		Harness.Project();
		var w = await Harness.Open();
		w.Width = 1420;
		w.Height = 820;
		// Column 2 of Zones holds the terminal. The wait lasts until RightZone has been laid out
		// at the new width.
		Named<Grid>(w, "Zones").ColumnDefinitions[2].Width = new GridLength(520);
		await Harness.Until(() => Math.Abs(Named<Border>(w, "RightZone").Bounds.Width - 520) < 1);
		w.Close();
		// Size and terminal width are saved when the window closes.
		Assert.Equal((1420.0, 820.0, 520.0), (Settings.Load().Width, Settings.Load().Height, Settings.Load().JournalWidth));
		w = await Reopen();
		Assert.Equal((1420.0, 820.0), (w.Width, w.Height));
		Assert.Equal(520, Named<Grid>(w, "Zones").ColumnDefinitions[2].Width.Value);
		w.Close();
	}

	[AvaloniaFact]
	public async Task Screenshot_run_writes_the_asked_pictures_and_closes()
	{
		Harness.Project("shots");
		var folder = Path.Combine(Harness.Root, "shots");
		// These variables put the window into screenshot mode: the target folder, the project, the
		// sections in order, and a flag for the sheets. They are cleared in finally, so no other
		// test inherits them.
		var vars = new[] { ("BRITEREL_SHOT", folder), ("BRITEREL_SHOT_PROJECT", "shots"), ("BRITEREL_SHOT_SECTIONS", "history,sync"), ("BRITEREL_SHOT_SHEETS", "1") };
		foreach (var (key, value) in vars) Environment.SetEnvironmentVariable(key, value);
		try
		{
			// Settings are reset to an empty object, so no earlier look or size affects the
			// pictures.
			File.WriteAllText(SettingsFile, "{}");
			var w = new MainWindow { Width = 1500, Height = 900 };
			var closed = false;
			w.Closed += (_, _) => closed = true;
			w.Show();
			await Harness.Until(() => closed, 60000);
			// The pictures are numbered in order: the asked sections first, then the about and
			// settings sheets. Each must be over 10000 bytes.
			Assert.Equal(["01-history.png", "02-sync.png", "03-about.png", "04-settings.png"],
				Directory.GetFiles(folder).Select(Path.GetFileName).Order());
			Assert.All(Directory.GetFiles(folder), f => Assert.True(new FileInfo(f).Length > 10000));
		}
		finally
		{
			foreach (var (key, _) in vars) Environment.SetEnvironmentVariable(key, null);
		}
	}

	[Fact]
	public void One_window_per_program_folder()
	{
		// The first claim of a name succeeds, and a second claim in the same process is refused.
		Assert.True(OneWindow.Claim("FenveTixTest"));
		Assert.False(OneWindow.Claim("FenveTixTest"));
	}

	[Fact]
	public void Lang_exact_templates_lines_and_unknown_codes()
	{
		try
		{
			Lang.Set("en");
			Assert.Equal("Done.", Lang.T("Готово."));
			// null gives an empty string, and an unknown key comes back unchanged.
			Assert.Equal("", Lang.T(null!));
			Assert.Equal("Такого ключа нет.", Lang.T("Такого ключа нет."));
			// Шаблон: ключ с {0}, аргумент переводится тоже.
			Assert.Equal("The folder did not open: x", Lang.F("Папка не открылась: {0}", "x"));
			// A line matching a template is translated with the leading part translated as its
			// argument.
			Assert.Equal("Done. was not found on this machine.", Lang.T("Готово. не найден на этой машине."));
			Assert.Equal("Modified 2, new 3: mark files with Space and press F5 - to the index.",
				Lang.T("Изменено 2, новых 3: отметьте файлы пробелом и нажмите F5 - в индекс."));
			// Lines are translated one by one, and an unknown line stays as written.
			Assert.Equal("Done.\nreads\nнет такого", Lang.T("Готово.\nчитает\nнет такого"));
			Assert.Equal(CultureInfo.InvariantCulture, Lang.Culture);
			// Unknown, empty, null and capitalised codes all fall back to ru.
			foreach (var code in new[] { "fr", "", null, "RU", "EN" })
			{
				Lang.Set(code!);
				Assert.Equal("ru", Lang.Code);
				Assert.Equal("Готово.", Lang.T("Готово."));
			}
		}
		finally { Lang.Set("ru"); }
	}

	[Theory]
	[InlineData("{\"Look\":\"neon\",\"Section\":\"nowhere\",\"Layer\":\"x\",\"PanelMode\":\"y\",\"VersionBump\":\"huge\",\"UiShift\":0.7,\"LogSize\":30}", 0.5, 10.5)]
	[InlineData("{\"Lang\":null,\"UiFont\":null,\"LogFont\":null,\"CommitType\":null,\"CommitScope\":null,\"VersionSeries\":null,\"UiShift\":3,\"LogSize\":8.9}", 2, 10.5)]
	[InlineData("{\"uishift\":-5,\"logsize\":14}", -1, 14)]
	[InlineData("{\"UiShift\":1.24,\"LogSize\":9}", 1, 9)]
	[InlineData("null", 0, 10.5)]
	[InlineData("{ broken", 0, 10.5)]
	public void Settings_load_resets_unknown_choices_and_clamps_sizes(string json, double shift, double log)
	{
		// UiShift is kept within -1 to 2: 0.7 gives 0.5 and 1.24 gives 1. A LogSize outside its
		// range goes back to 10.5 rather than to the nearest bound: 30 and 8.9 both give 10.5,
		// while 9 and 14 are kept. Keys match regardless of case. A null or broken file gives the
		// defaults, and unknown choices and null strings are reset to them.
		File.WriteAllText(SettingsFile, json);
		var s = Settings.Load();
		Assert.Equal((shift, log), (s.UiShift, s.LogSize));
		Assert.Equal(("vault", "changes", "source", "changes", "patch"), (s.Look, s.Section, s.Layer, s.PanelMode, s.VersionBump));
		Assert.Equal(("", "", "", "docs", "", "projection"), (s.Lang, s.UiFont, s.LogFont, s.CommitType, s.CommitScope, s.VersionSeries));
	}

	[AvaloniaFact]
	public void SetSizes_adds_the_shift_to_the_usual_sizes_without_compounding()
	{
		App.SetSizes(0, Settings.UsualLogSize);
		var usual = (App.SizeOf("FontBase", 0), App.SizeOf("FontHeader", 0));
		// Applying the same shift twice changes nothing more: sizes are always the usual size plus
		// the shift, not the current size plus the shift.
		App.SetSizes(1, 12.5);
		App.SetSizes(1, 12.5);
		Assert.Equal((usual.Item1 + 1, usual.Item2 + 1, 12.5), (App.SizeOf("FontBase", 0), App.SizeOf("FontHeader", 0), App.SizeOf("FontLog", 0)));
		App.SetSizes(-1, 9.5);
		Assert.Equal(usual.Item1 - 1, App.SizeOf("FontBase", 0));
		App.SetSizes(0, Settings.UsualLogSize);
		Assert.Equal(usual, (App.SizeOf("FontBase", 0), App.SizeOf("FontHeader", 0)));
	}
}
