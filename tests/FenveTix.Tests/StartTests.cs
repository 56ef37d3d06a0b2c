/*
 * Checks the window at launch. Opened over a fresh project, it must reach the ready status, show
 * every section toggle, and log a successful git status.
 */
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;

namespace FenveTix.Tests;

public class StartTests
{
	[AvaloniaFact]
	public async Task Window_opens_with_sections_and_runs_status_of_the_project()
	{
		Harness.Project();
		var w = await Harness.Open();
		Assert.StartsWith("Готово", Harness.Status(w));
		foreach (var id in new[] { "changes", "history", "branches", "sync", "mirror", "projects", "service" })
			Harness.Find<ToggleButton>(w, "section_" + id);
		Assert.Contains("git status", Harness.Log(w));
		Assert.Contains("OK", Harness.Log(w));
		w.Close();
	}
}
