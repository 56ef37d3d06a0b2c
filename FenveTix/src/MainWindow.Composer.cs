/*
 * Builds the commit composer panel and the staging, sync and command-box actions around it. The
 * composer's type chips, scope, series and version fields write into _settings and call
 * ShowPreview. ShowPreview assembles the message through CommitMessage and the tag through
 * TagName. NextVersion asks the hub for the series' next number. Stage, Unstage and Restore
 * collect paths through Picked and pass them to RunCanon; Stage first filters them through
 * AllowedByProfile, which asks the hub's check-paths and may prompt the user. Upstream feeds
 * PullValues and PushValues, and WireCommand sets up the shell choice, Enter-to-send and Up/Down
 * history recall.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using FenveTix.Core;
using FenveTix.Views;

namespace FenveTix;

public partial class MainWindow
{
    /// <summary>
    /// Creates the composer controls and stores them in fields. ShowPreview, NextVersion and
    /// MarkTypes return early while those fields are still null, so they only do work once this
    /// method has assigned them.
    /// </summary>
    private Control BuildComposer()
    {
        _commitTypeRow = new StackPanel { Orientation = Orientation.Horizontal };
        // _commitTypeRow has to exist before this call, because MarkTypes returns without doing
        // anything when it is null.
        MarkTypes();
        _scope = Field("область", _settings.CommitScope, 110, "Область коммита (scope): часть проекта - readme, mirror, ui. Можно пусто.", "commit_scope");
        // Setting both MinHeight and Height pins the field at 24 pixels, and the same is done for
        // the series and version fields.
        _scope.MinHeight = _scope.Height = 24;
        _scope.TextChanged += (_, _) =>
        {
            // Every keystroke updates the setting, and ShowPreview then saves the settings, so the
            // scope is persisted as it is typed.
            _settings.CommitScope = _scope.Text ?? "";
            ShowPreview();
        };
        StackPanel type = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        type.Children.Add(Text("ТИП", "colhead"));
        type.Children.Add(_commitTypeRow);
        type.Children.Add(VSep(18));
        type.Children.Add(Text("ОБЛАСТЬ", "colhead"));
        type.Children.Add(_scope);
        _series = Field("серия", _settings.VersionSeries, 110,
            "Серия версий: начало имени тега (projection-v0.1.2). Пусто - без версии в сообщении.", "version_series");
        _version = Field("v0.1.0", "", 80,
            "Номер версии этого коммита. Окно предлагает следующий по тегам серии.", "version_value");
        _series.MinHeight = _series.Height = 24;
        _version.MinHeight = _version.Height = 24;
        // Editing the series updates the setting and the preview but does not call NextVersion, so
        // the suggested number stays until a bump chip is clicked.
        _series.TextChanged += (_, _) =>
        {
            _settings.VersionSeries = _series.Text ?? "";
            ShowPreview();
        };
        _version.TextChanged += (_, _) => ShowPreview();
        StackPanel bump = new() { Orientation = Orientation.Horizontal };
        foreach (string part in new[] { "patch", "minor", "major" })
        {
            // The chip starts checked when it matches the stored bump. A click persists the choice
            // and asks the hub again for the next number; the Task from NextVersion is not
            // awaited.
            ToggleButton chip = Chip(part, _settings.VersionBump == part, () =>
            {
                _settings.VersionBump = part;
                _settings.Save();
                NextVersion();
            }, "Какую часть версии поднять: patch - исправление (0.1.1 → 0.1.2), minor - новое умение (0.1 → 0.2), major - несовместимое (0 → 1).");
            bump.Children.Add(chip);
        }
        _tagBox = new CheckBox { Content = Lang.T("поставить тег"), Classes = { "tick" } };
        ToolTip.SetTip(_tagBox, Canon.Get("tag").Tip());
        _tagBox.IsCheckedChanged += (_, _) => ShowPreview();
        StackPanel verRow = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        verRow.Children.Add(Text("ВЕРСИЯ", "colhead"));
        verRow.Children.Add(_series);
        verRow.Children.Add(_version);
        verRow.Children.Add(bump);
        verRow.Children.Add(_tagBox);
        _onlyMarked = new CheckBox { Content = Lang.T("только отмеченные"), Classes = { "tick" } };
        ToolTip.SetTip(_onlyMarked, Canon.Get("commit_only").Tip());
        _amend = new CheckBox { Content = Lang.T("исправить прошлый (--amend)"), Classes = { "tick" } };
        ToolTip.SetTip(_amend, Canon.Get("amend").Tip());
        _guard = new TextBlock { Classes = { "status" }, VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        Grid opts = new() { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*") };
        opts.Children.Add(_onlyMarked);
        Grid.SetColumn(_amend, 1);
        opts.Children.Add(_amend);
        Grid.SetColumn(_guard, 2);
        opts.Children.Add(_guard);
        _preview = new TextBlock { Classes = { "mono" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        Border strip = new() { Classes = { "preview" } };
        StackPanel stripRow = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        stripRow.Children.Add(Sign("message-square-text", "CrumbInk"));
        stripRow.Children.Add(_preview);
        strip.Child = stripRow;
        ToolTip.SetTip(strip, Lang.T("Сообщение коммита, как оно будет записано: тип(область): серия версия - тема. Тема - в строке под страницей."));
        StackPanel body = new() { Spacing = 7 };
        body.Children.Add(type);
        body.Children.Add(verRow);
        body.Children.Add(opts);
        body.Children.Add(strip);
        // Not awaited: the hub query finishes later, fills _version and refreshes the preview
        // again, while the ShowPreview below shows the message immediately.
        NextVersion();
        ShowPreview();
        return Block("КОММИТ", "Quasar", body);
    }

    /// <summary>Тип - кнопки вместо выпадающего списка: сразу виден весь набор.</summary>
    private void MarkTypes()
    {
        if (_commitTypeRow == null)
            return;
        // All chips are rebuilt on each click, so the checked state always follows
        // _settings.CommitType; the click handler calls MarkTypes itself for this reason.
        _commitTypeRow.Children.Clear();
        foreach (string type in CommitTypes)
            _commitTypeRow.Children.Add(Chip(type, _settings.CommitType == type,
                () =>
                {
                    _settings.CommitType = type;
                    _settings.Save();
                    MarkTypes();
                    ShowPreview();
                },
                type switch
                {
                    "docs" => "docs - документы, тексты",
                    "code" => "code - код, новое умение",
                    "fix" => "fix - исправление ошибки",
                    "ui" => "ui - вид окна",
                    "test" => "test - проверки",
                    "chore" => "chore - уборка, сборка, зависимости",
                    _ => "audit - разбор и проверка",
                }));
    }
    /// <summary>Как будет записано.</summary>
    private string CommitMessage()
    {
        // Fields that are still null before BuildComposer count as empty text.
        string subject = (_subject?.Text ?? "").Trim();
        string scope = (_scope?.Text ?? "").Trim();
        string series = (_series?.Text ?? "").Trim();
        string version = (_version?.Text ?? "").Trim();
        // An empty scope drops the parentheses, so type fix with scope ui gives "fix(ui): " and
        // with no scope gives "fix: ".
        string head = _settings.CommitType + (scope.Length > 0 ? "(" + scope + ")" : "") + ": ";
        // The series appears only together with a version. Series projection, version v0.1.2 and
        // subject x give "fix(ui): projection v0.1.2 - x"; a series with an empty version gives
        // just "fix(ui): x".
        string ver = series.Length > 0 && version.Length > 0 ? series + " " + version + " - " :
            version.Length > 0 ? version + " - " : "";
        return head + ver + subject;
    }
    /// <summary>Имя тега этого коммита: серия + номер.</summary>
    private string TagName()
    {
        // The series is lowercased here, before the regex, so the regex only has to keep a-z, 0-9,
        // dot, underscore and hyphen.
        string series = (_series?.Text ?? "").Trim().ToLowerInvariant();
        string part = (_version?.Text ?? "").Trim();
        // A version typed without its prefix gets one: "0.2.0" becomes "v0.2.0"; an empty version
        // becomes just "v".
        if (!part.StartsWith('v'))
            part = "v" + part;
        // Each run of other characters collapses to one hyphen, and separators at the ends are
        // trimmed: "My Proj!" becomes "my-proj", giving the tag "my-proj-v0.2.0".
        series = Regex.Replace(series, @"[^a-z0-9._-]+", "-").Trim('-', '.', '_');
        // An empty series falls back to "checkpoint", the same default series that NextVersion
        // sends to the hub.
        return $"{(series.Length > 0 ? series : "checkpoint")}-{part}";
    }
    /// <summary>Обновить сообщение и отметку тега.</summary>
    private void ShowPreview()
    {
        if (_preview == null)
            return;
        // The tag name is appended only while the tag checkbox is ticked.
        _preview.Text = CommitMessage() + (_tagBox?.IsChecked == true ? $"   🏷 {TagName()}" : "");
        // The preview runs on every edit, so settings are saved on every change in the composer.
        _settings.Save();
    }
    /// <summary>Предложить следующий номер версии по тегам серии.</summary>
    private async Task NextVersion()
    {
        // Страница строится до первого чтения состояния (_repoKind ещё не известен): берётся сама
        // папка слоя, не-репозиторию хаб откажет.
        if (_version == null || LayerFolder() is not { Length: > 0 } root) return;
        // The series comes from the stored setting rather than the field; the two match because
        // the field's TextChanged handler copies its text into the setting.
        HubAnswer answer = await Hub.Ask(["next-version", "--repo", root,
            "--series", _settings.VersionSeries.Length > 0 ? _settings.VersionSeries : "checkpoint",
            "--bump", _settings.VersionBump]);
        // _version is checked again after the await. A failed answer leaves the typed number in
        // place. Setting Text also fires TextChanged, so the preview refreshes twice.
        if (answer.Ok && _version != null)
            _version.Text = answer.Text("version");
        ShowPreview();
    }

    /// <summary>
    /// Takes marked rows that are plain files (no Head, not Up, not a directory), optionally
    /// limited to the given groups, with duplicates removed. If no marked row qualifies, it falls
    /// back to the selected row under the same filter. An empty group list accepts any group.
    /// </summary>
    private List<string> Picked(params string[] groups)
    {
        List<string> marks = _rows.Where(r => r.Head.Length == 0 && !r.Up && !r.IsDir && _marked.Contains(r.Path) && (groups.Length == 0 || groups.Contains(r.Group)))
            .Select(r => r.Path).Distinct().ToList();
        if (marks.Count == 0 && _files?.SelectedItem is FileRow row && row.Head.Length == 0 && !row.Up && !row.IsDir
            && (groups.Length == 0 || groups.Contains(row.Group)))
            marks.Add(row.Path);
        return marks;
    }

    private async void Stage()
    {
        // A null result from AllowedByProfile means the check failed or the user declined, and
        // then nothing is staged and the marks stay.
        List<string> picked = Picked("changed", "new", "conflict");
        if (picked.Count == 0)
        {
            SetStatus("Отметьте файлы пробелом или выберите файл из ИЗМЕНЁННЫХ или НОВЫХ.");
            return;
        }
        List<string>? allowed = await AllowedByProfile(picked);
        if (allowed == null)
            return;
        if (allowed.Count == 0)
        {
            SetStatus("Все выбранные файлы вне профиля: в индекс они не идут.");
            return;
        }
        // Only the paths actually sent to add lose their marks; out-of-profile files stay marked.
        _marked.ExceptWith(allowed);
        RunCanon("add", new() { ["paths"] = allowed });
    }

    private void Unstage()
    {
        List<string> picked = Picked("staged");
        if (picked.Count == 0)
        {
            SetStatus("Выберите или отметьте файлы из группы В ИНДЕКСЕ.");
            return;
        }
        _marked.ExceptWith(picked);
        // A repository with no commits has no HEAD to reset against, so a separate canon entry is
        // used.
        RunCanon(_state?.NoCommits == true ? "unstage_new" : "unstage", new() { ["paths"] = picked });
    }

    private void Restore()
    {
        List<string> picked = Picked("changed");
        if (picked.Count == 0)
        {
            SetStatus("Вернуть можно изменённый файл: выберите его в группе ИЗМЕНЕНЫ.");
            return;
        }
        _marked.ExceptWith(picked);
        RunCanon("restore", new() { ["paths"] = picked });
    }

    /// <summary>В индекс попадает утверждённое профилем, а не всё подряд: чужие файлы не пропадают.</summary>
    private async Task<List<string>?> AllowedByProfile(List<string> paths)
    {
        // With no project, or on the docs layer, every path passes unchecked.
        if (_project == null || _settings.Layer == "docs")
            return paths;
        // СУЩЕСТВУЮЩИЕ файлы: проверяем профилем, удалённые и переименованные уходят как есть.
        HashSet<string> existing = paths.Where(p => File.Exists(Path.Combine(LayerFolder(), p)) || Directory.Exists(Path.Combine(LayerFolder(), p))).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (existing.Count == 0)
            return paths;
        HubAnswer answer = await Hub.Ask(["check-paths", _project.Id, "--layer", _settings.Layer, "--stdin"],
            string.Join("\n", existing), 120);
        // Both lists must be present. Otherwise the failure is logged to the terminal and null is
        // returned, so Stage takes nothing.
        if (answer.Json?["allowed"] is not JsonArray allowedList || answer.Json?["blocked"] is not JsonArray blockedList)
        {
            AppendLines([$"[ERR] {Lang.F("Проверка профилем не состоялась - файлы не взяты: {0}", answer.Error.Length > 0 ? answer.Error : answer.Line)}"]);
            SetStatus("Проверка профилем не состоялась: подробности в терминале.");
            return null;
        }
        HashSet<string> allowedSet = allowedList.Select(n => n?.ToString() ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The original order is kept. Example: for paths a, b and c where b is missing on disk and
        // only a is allowed, allowed is a and b, and c is out of profile.
        List<string> allowed = paths.Where(p => !existing.Contains(p) || allowedSet.Contains(p)).ToList();
        List<string> outOfProfile = existing.Where(p => !allowedSet.Contains(p)).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        if (outOfProfile.Count == 0)
            return allowed;
        // Reasons come from blocked entries first, then from ignored entries labelled .gitignore.
        // TryAdd keeps the first reason found, and a path without a reason is shown with "?".
        Dictionary<string, string> why = new(StringComparer.OrdinalIgnoreCase);
        foreach (JsonObject item in blockedList.OfType<JsonObject>())
            why.TryAdd(item["path"]?.ToString() ?? "", item["reason"]?.ToString() ?? "");
        JsonArray ignored = answer.Json?["ignored"] as JsonArray ?? [];
        foreach (JsonNode? item in ignored)
            why.TryAdd(item?.ToString() ?? "", ".gitignore");
        // At most ten paths are listed, while the message still reports the full out-of-profile
        // count.
        string list = string.Join("\n", outOfProfile.Take(10).Select(p => $"{p}  ({(why.TryGetValue(p, out string? reason) ? reason : "?")})"));
        // _asking is set and cleared around the dialog, with ApplyBusy after each change; finally
        // restores both even if the dialog throws.
        _asking = true;
        ApplyBusy();
        try
        {
            bool stage = await AskDialog.YesNo(this, Lang.T("Файлы вне профиля"),
                $"{Lang.F("Профиль проекта ({0}) не пропускает в коммит: {1}.", _project.Profile, outOfProfile.Count)}\n{list}\n\n{(allowed.Count > 0 ? Lang.F("Взять остальные ({0})?", allowed.Count) : Lang.T("Взять нечего."))}", "run");
            // Answering no returns null, so Stage takes nothing even when some files were allowed.
            return stage ? allowed : null;
        }
        finally
        {
            _asking = false;
            ApplyBusy();
        }
    }

    private Dictionary<string, object>? PullValues()
    {
        // Without a repository state there are no values, and callers get null.
        if (_state == null)
            return null;
        (string remote, string branch) = Upstream();
        return new() { ["remote"] = remote, ["branch"] = branch };
    }

    private Dictionary<string, object>? PushValues()
    {
        if (_state == null)
            return null;
        (string remote, string upstream) = Upstream();
        // Uses the current branch unless the head is detached or the name is empty, otherwise the
        // upstream branch. Local feature with upstream origin/dev gives "feature:dev"; matching
        // names give just "main".
        string local = _state.Branch is { Length: > 0 } current && !_state.Detached ? current : upstream;
        return new() { ["remote"] = remote, ["branch"] = local == upstream ? local : local + ":" + upstream };
    }

    private (string Remote, string Branch) Upstream()
    {
        GitState? state = _state;
        if (state?.Upstream is { Length: > 0 } up)
        {
            // The split is at the first slash, so "origin/feature/x" gives remote origin and
            // branch feature/x. A slash at position 0, or no slash, falls through to the defaults.
            int slash = up.IndexOf('/');
            if (slash > 0)
                return (up.Substring(0, slash), up.Substring(slash + 1));
        }
        // The fallback remote is always origin. The branch is the current one if not detached,
        // else the project's branch, else "main".
        string branch = state?.Branch is { Length: > 0 } current && !state.Detached ? current : _project?.Branch ?? "main";
        return ("origin", branch);
    }

    private async Task UpdateChanges()
    {
        // The profile check runs first so that _outOfProfile is filled before the flow and file
        // lists are drawn.
        await CheckProfile();
        ShowFlow();
        ShowFiles();
    }

    private async Task CheckProfile()
    {
        // The map is cleared first, so every early return, and any answer without a blocked list,
        // leaves it empty.
        _outOfProfile.Clear();
        if (_project == null || _state == null || _settings.Layer == "docs")
            return;
        // Deleted files ('D') are not sent, since they have nothing on disk to check.
        List<string> paths = _state.Files.Where(f => f.Letter != 'D').Select(f => f.Path).ToList();
        if (paths.Count == 0)
            return;
        HubAnswer answer = await Hub.Ask(["check-paths", _project.Id, "--layer", _settings.Layer, "--stdin"],
            string.Join("\n", paths), 120);
        if (answer.Json?["blocked"] is JsonArray blocked)
        {
            foreach (JsonObject item in blocked.OfType<JsonObject>())
            {
                string? path = item["path"]?.ToString();
                if (!string.IsNullOrEmpty(path))
                    _outOfProfile[path] = item["reason"]?.ToString() ?? "";
            }
        }
    }

    private void WireCommand()
    {
        // The history file lives in the config folder for released builds and in the runtime
        // folder otherwise.
        CommandHistory commands = new(Paths.Released
            ? Path.Combine(Paths.Config, "terminal_commands.json")
            : Path.Combine(Paths.Runtime, "terminal_commands.json"));
        _commands = commands;
        // A stored shell other than git, pwsh or cmd is reset to git.
        if (commands.Shell is not ("git" or "pwsh" or "cmd"))
            commands.Shell = "git";
        CommandBox.Text = commands.Last;
        PixelGrid.Field(CommandBox);
        MarkShell();
        ShellGit.Click += (_, _) => SetShell("git");
        ShellPs.Click += (_, _) => SetShell("pwsh");
        ShellCmd.Click += (_, _) => SetShell("cmd");
        CommandRunButton.Click += (_, _) => SendCommand();
        // Up steps back with +1 and Down with -1. Escape only hides the template note and leaves
        // the key unhandled.
        CommandBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                SendCommand();
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                Recall(1);
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                Recall(-1);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
                TemplateNote.IsVisible = false;
        };
        WireCommandHistory();
    }
    /// <summary>Оболочка выбирается здесь; ввод подстраивается под неё.</summary>
    private void SetShell(string shell)
    {
        _commands.Shell = shell;
        _commands.Save();
        MarkShell();
    }
    private void MarkShell()
    {
        ShellGit.IsChecked = _commands.Shell == "git";
        ShellPs.IsChecked = _commands.Shell == "pwsh";
        ShellCmd.IsChecked = _commands.Shell == "cmd";
        // The placeholder text follows the chosen shell; git is also the default for any other
        // value.
        CommandBox.PlaceholderText = Lang.T(_commands.Shell switch
        {
            "cmd" => "команда CMD",
            "pwsh" => "команда PowerShell",
            _ => "команда git: log --oneline, switch -c имя …",
        });
    }
    private void Put(string command)
    {
        CommandBox.Text = command;
        // Moving the caret to the end lets the user keep typing after a recalled or templated
        // command.
        CommandBox.CaretIndex = command.Length;
        CommandBox.Focus();
    }
    private void Recall(int step)
    {
        List<string> history = _commands.History;
        if (history.Count == 0)
            return;
        // _recall at -1 means the user's own text is shown, and the first step away from it saves
        // that text in _typed so it can be restored.
        if (_recall < 0)
            _typed = CommandBox.Text ?? "";
        // With three entries, Up from -1 shows history[0]; further Up stops at index 2, and Down
        // returns through to -1, which restores the typed text.
        _recall = Math.Clamp(_recall + step, -1, history.Count - 1);
        Put(_recall < 0 ? _typed : history[_recall]);
    }
    private void PutTemplate(CanonEntry entry, List<string> argv)
    {
        // The template always switches the box to the git shell before putting the command in.
        SetShell("git");
        Put(Canon.Show(argv));
        // The places to check are added to the note only when the entry lists any.
        TemplateText.Text = $"{Lang.F("Шаблон: {0}", entry.What)}{(entry.Places.Count > 0 ? " " + Lang.F("Проверьте и поправьте: {0}. Enter - выполнить.", string.Join(", ", entry.Places)) : "")}";
        TemplateNote.IsVisible = true;
    }
}
