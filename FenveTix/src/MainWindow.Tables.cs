/*
 * Part of the main window that holds fixed lookup tables and small builders for table rows and
 * button blocks. The tables list the commit types, a pattern for recursive-delete shell commands,
 * the navigation sections and the supported hosting platforms. The builders create styled controls
 * and add them to a panel the caller passes in, except Mount, which adds to the window's shared
 * _flow grid.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using FenveTix.Core;
using FenveTix.Views;
using System;
using System.Text.RegularExpressions;

namespace FenveTix;

public partial class MainWindow : Window
{
    /// <summary>
    /// These coordinates lie far outside any usual desktop area.
    /// </summary>
    private static readonly PixelPoint OffScreen = new PixelPoint(-30000, -30000);

    private static readonly string[] CommitTypes = { "docs", "code", "fix", "ui", "test", "chore", "audit" };

    /// <summary>
    /// The leading \b makes the match start at a word boundary. The Remove-Item branch matches when
    /// -Recurse appears anywhere later on the same line. IgnoreCase means "RM -R" matches as well.
    /// </summary>
    private static readonly Regex Dangerous = new Regex(
        "\\b(rm\\s+-r|rmdir\\s+/s|del\\s+/s|Remove-Item\\b.*-Recurse)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Each entry holds a section key, an icon name, a display title, a short hint and a longer
    /// help text.
    /// </summary>
    private static readonly (string Id, string Icon, string Title, string Hint, string Help)[] SectionList =
    {
        ("changes", "file-diff", "ИЗМЕНЕНИЯ", "Что поменялось и как сохранить", "Что изменилось в слое и как это сохранить: файлы по стадиям, разница, сборка коммита."),
        ("history", "git-graph", "ИСТОРИЯ", "Граф коммитов, откат, теги", "Граф коммитов всех веток, коммит с его файлами, откат, теги, reflog."),
        ("branches", "git-branch", "ВЕТКИ", "Параллельная работа и слияние", "Ветки, сравнение, слияние, отложенные правки (stash), выход из застрявшего слияния."),
        ("sync", "cloud-sync", "СИНХРОНИЗАЦИЯ", "GitHub, GitLab, Forgejo", "Remote: GitHub, GitLab, Codeberg, Forgejo, Gitea. Fetch, pull, push, адреса, вход."),
        ("mirror", "layers", "ЗЕРКАЛО", "Чистая копия проекта для Git", "Чистая GIT-КОПИЯ проекта по профилю: план, применение, сверка BLAKE3."),
        ("projects", "folders", "ПРОЕКТЫ", "Реестр, сводка, лаборатория", "Все проекты реестра одним взглядом, пакетные проверки, учебная лаборатория Git."),
        ("service", "stethoscope", "ОБСЛУЖИВАНИЕ", "Проверки, резерв, здоровье", "Проверка секретов, сверка, резерв bundle, здоровье репозитория, настройки Git, инструменты машины."),
    };

    /// <summary>
    /// The "custom" entry has an empty icon string, unlike every other entry.
    /// </summary>
    private static readonly (string Id, string Icon, string Name)[] Platforms =
    {
        ("github", "github", "GitHub"),
        ("gitlab", "gitlab", "GitLab"),
        ("codeberg", "codeberg", "Codeberg"),
        ("forgejo", "forgejo", "Forgejo"),
        ("gitea", "gitea", "Gitea"),
        ("custom", "", "свой сервер"),
    };

    private void ApplyPixelGrid(object? sender, EventArgs e)
    {
        // Recomputes the grid from the window's current render scaling, so it follows changes in
        // display scale.
        PixelGrid.Apply(RenderScaling);
    }

    private void ReportGuiError(string message)
    {
        AppendLines(new[] { "[GUI ERROR] " + message }, false);
        SetStatus("Ошибка окна записана в logs.");
    }

    private void OnRefreshRequested(object? sender, EventArgs e)
    {
        RefreshSoon(400);
    }

    private void Mount(Control control, int column)
    {
        Grid.SetColumn(control, column);
        // The null-forgiving operator assumes _flow is set before any Mount call; if it is still
        // null this throws.
        _flow!.Children.Add(control);
    }

    private static TextBlock Cell(Panel row, string t, int col, string ink, TextAlignment align = TextAlignment.Left)
    {
        var text = new TextBlock { Text = t, TextAlignment = align };
        text.Classes.Add("mono");
        // Columns 0 and 1 get an 8-unit right gap, while later columns get a 4-unit left gap
        // instead. For example, column 3 gets Thickness(4, 1, 0, 1).
        text.Margin = new Thickness(col < 2 ? 0 : 4, 1, col < 2 ? 8 : 0, 1);
        TextBlock cell = Ui.Ink(text, TextBlock.ForegroundProperty, ink);
        Grid.SetColumn(cell, col);
        row.Children.Add(cell);
        return cell;
    }

    internal static Panel Block(string title, string ink, params Control?[] buttons)
    {
        var wrap = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        foreach (Control? button in buttons)
        {
            // Callers can pass null for a button that does not apply, and it leaves no gap in the
            // wrap.
            if (button is null) continue; // null пропускается
            button.Margin = new Thickness(0, 0, 6, 6);
            wrap.Children.Add(button);
        }
        var stack = new StackPanel { Spacing = 5 };
        stack.Children.Add(Ui.Ink(Text(title, new[] { "blocktitle" }), TextBlock.ForegroundProperty, ink));
        stack.Children.Add(wrap);
        return stack;
    }

    private static void AddRule(Panel rules, string text, bool take)
    {
        // An allowed rule gets the "ok" style. A rejected rule keeps the default style, and its
        // text is struck through below.
        Border pill = Pill(text, take ? "ok" : "");
        pill.Margin = new Thickness(0, 0, 5, 5);
        if (!take && pill.Child is TextBlock t) { t.TextDecorations = TextDecorations.Strikethrough; }
        ToolTip.SetTip(pill, Lang.T(take ? "Пропускает: такие файлы идут в GIT-КОПИЮ и в коммит." : "Не пропускает: такие файлы и папки не идут никуда."));
        rules.Children.Add(pill);
    }

    internal static string JoinList(System.Text.Json.Nodes.JsonNode? list)
    {
        // Any non-array input, including null, gives "". Null elements are joined as empty
        // strings, and [1,2] becomes "1, 2".
        return list is System.Text.Json.Nodes.JsonArray a ? string.Join(", ", System.Linq.Enumerable.Select(a, n => n?.ToString())) : "";
    }
}
