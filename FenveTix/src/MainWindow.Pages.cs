/*
 * Builds the Changes page, the form for adding a remote with its access column, and the file
 * pickers used to import and export the registry. The Changes page reads the current GitState from
 * _state: ShowFlow draws the stage cells and then calls ShowGuard, which decides whether a commit
 * may go ahead. Typing in the subject and toggling the commit check boxes re-run ShowGuard, and
 * Commit runs the canon operation only when ShowGuard returns true. In the remote form, every
 * field edit and chip click goes through MarkRemoteForm, which rebuilds the chips and the address
 * in _url; the add button sends that address. ShowAccess lists the local SSH keys or the HTTPS
 * hint for the chosen platform.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using FenveTix.Core;
using FenveTix.Views;
using Path = System.IO.Path;

namespace FenveTix;

public partial class MainWindow
{
    // ===== ИЗМЕНЕНИЯ =====

    /// <summary>Страница изменений: поток стадий сверху, слева файлы, справа разница и сборка коммита, тема - в строке операций.</summary>
    private Control BuildChanges()
    {
        // Stage cells go in columns 0, 2, 4, 6 and 8, and arrows go in 3, 5 and 7; column 1 is a
        // 12-pixel gap after the conflicts cell. The indexes passed to Mount in ShowFlow must
        // match these columns.
        _flow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*,Auto,*,Auto,*,Auto,*"), Margin = new Thickness(0, 0, 0, 10) };
        // The subject keeps its text across page rebuilds (section or language switch).
        _subject = Grow(Field("тема коммита: что сделано и зачем", _subject?.Text ?? "", double.NaN,
            "Тема коммита - одна строка: что сделано и зачем. Тип, область и версия - в блоке КОММИТ.", "commit_subject"));
        // The guard reads the subject text, so every edit refreshes both the message preview and
        // the guard line.
        _subject.TextChanged += (_, _) => { ShowPreview(); ShowGuard(); };

        // The right column holds the diff in the star row and the commit composer below it in the
        // Auto row.
        Grid right = new() { RowDefinitions = new RowDefinitions("*,Auto"), [Grid.ColumnProperty] = 2 };
        right.Children.Add(BuildDiff());
        // BuildComposer has to run before the two handlers below, because it creates _onlyMarked
        // and _amend, which they dereference with the null-forgiving operator.
        Control composer = BuildComposer();
        Grid.SetRow(composer, 1);
        right.Children.Add(composer);
        // Both check boxes change which guard rule applies, so toggling either one re-runs
        // ShowGuard.
        _onlyMarked!.IsCheckedChanged += (_, _) => ShowGuard();
        _amend!.IsCheckedChanged += (_, _) => ShowGuard();

        // The work area sits in row 1 under the flow; the file panel stays in column 0 and the
        // right part sits in column 2, with a 10-pixel gap between them.
        Grid work = new() { ColumnDefinitions = new ColumnDefinitions("*,10,*"), [Grid.RowProperty] = 1 };
        work.Children.Add(BuildPanel());
        work.Children.Add(right);
        Grid page = new() { RowDefinitions = new RowDefinitions("Auto,*") };
        page.Children.Add(_flow);
        page.Children.Add(work);

        // Each canon entry supplies the tooltip, risk level and short label for its button in the
        // operations row.
        CanonEntry add = Canon.Get("add"), unstage = Canon.Get("unstage"), restore = Canon.Get("restore"), commit = Canon.Get("commit");
        SetOps(
            Op("в индекс", Stage, add.Tip(), add.Risk, "F5", "", "op_stage", false, add.Short),
            Op("из индекса", Unstage, unstage.Tip(), unstage.Risk, null, "", "op_unstage", false, unstage.Short),
            Op("вернуть", Restore, restore.Tip(), restore.Risk, null, "burn", "op_restore", false, restore.Short),
            null,
            _subject,
            Op("КОММИТ", Commit, commit.Tip(), commit.Risk, "Ctrl+Enter", "fill", "op_commit", false, commit.Short));
        // F5 and Ctrl+Enter call the same methods as the buttons; they are bound again each time
        // the page is rebuilt.
        _keys[Key.F5] = Stage;
        _ctrlEnter = Commit;
        // ShowFlow ends with ShowGuard, so the guard line is filled in as soon as the page is
        // built.
        ShowFlow();
        ShowFiles();
        return page;
    }

    /// <summary>Поток стадий: конфликты, рабочая папка → индекс → история → сервер, у каждой её число.</summary>
    private void ShowFlow()
    {
        // This is called before the page exists, for example after a state refresh, so it does
        // nothing until BuildChanges has created _flow.
        if (_flow == null) return;
        // All cells are removed and mounted again on each call, so the counts always come from the
        // current _state.
        _flow.Children.Clear();
        GitState? s = _state;
        // When there is no repository state, every cell shows this dash instead of a count.
        string none = "—";
        // The conflicts cell stands for the whole list: conflicts show only unfiltered, so it
        // clears the stage filter.
        Mount(StageButton("all", "git-merge-conflict", s is { ConflictCount: > 0 } ? "BurnInk" : "CrumbInk", "КОНФЛИКТЫ",
            s == null ? none : s.ConflictCount > 0 ? Lang.F("{0} - поправьте", s.ConflictCount) : Lang.T("нет"),
            "Файлы с конфликтом слияния (буква U): поправьте их и положите в индекс (F5). Щелчок - весь список, конфликты в нём сверху."), 0);
        Mount(StageButton("work", "folder-open", "GitModified", "РАБОЧАЯ ПАПКА",
            s == null ? none : Lang.F("изменено {0} · новых {1}", s.ChangedCount, s.NewCount),
            "Изменённые и новые файлы, ещё не в индексе. Щелчок - только они, повторный - все."), 2);
        Mount(FlowArrow("add", "git add", "в индекс"), 3);
        Mount(StageButton("index", "list-checks", "GitStaged", "ИНДЕКС",
            s == null ? none : Lang.F("файлов {0}", s.StagedCount),
            "Индекс: что войдёт в следующий коммит. Щелчок - только он, повторный - все."), 4);
        Mount(FlowArrow("commit", "git commit", "коммит"), 5);
        // The head hash is cut to at most 7 characters; Math.Min keeps shorter hashes whole. For
        // example, branch main with head a1b2c3d4e5 shows "main · a1b2c3d", and a detached head
        // shows "HEAD a1b2c3d".
        Mount(StageButton("history", "git-graph", "GitRenamed", "ИСТОРИЯ",
            s == null ? none : s.NoCommits ? Lang.T("коммитов нет") : (s.Detached ? "HEAD " : s.Branch + " · ") + s.Head[..Math.Min(7, s.Head.Length)],
            "Коммиты ветки. Щелчок открывает ИСТОРИЮ."), 6);
        Mount(FlowArrow("push", "git push", "на сервер"), 7);
        // The server cell turns amber when the branch is ahead or behind. With an upstream it
        // reads, for example, "↑2 ↓0 · origin/main"; without one it says there is no pair.
        Mount(StageButton("server", "cloud-sync", s is { Ahead: > 0 } or { Behind: > 0 } ? "AmberInk" : "CrumbInk", "СЕРВЕР",
            s == null ? none : s.Upstream.Length == 0 ? Lang.T("нет пары") : $"↑{s.Ahead} ↓{s.Behind} · {s.Upstream}",
            "Ветка на сервере: ↑ - ваши коммиты, которых там нет, ↓ - новые там. Щелчок открывает СИНХРОНИЗАЦИЮ."), 8);
        ShowGuard();
    }

    /// <summary>Строка под сборкой коммита говорит, почему коммит ещё не пойдёт; true - может идти.</summary>
    private bool ShowGuard()
    {
        GitState? s = _state;
        bool amend = _amend?.IsChecked == true, only = _onlyMarked?.IsChecked == true;
        // The rules are checked in order and the first match wins. Amend skips both file checks.
        // Only-marked needs picked files from the staged or changed groups, and otherwise the
        // index must be non-empty. For example, with both boxes off, 3 staged files and a subject
        // of only spaces, the subject rule fires. An empty string means the commit may go ahead.
        string why = s == null ? "Коммит: в этом слое нет репозитория."
            : s.ConflictCount > 0 ? "Коммит подождёт: сначала конфликты - поправьте файлы с буквой U и F5."
            : only && !amend && Picked("staged", "changed").Count == 0 ? "Отметьте пробелом файлы для коммита."
            : !only && !amend && s.StagedCount == 0 ? "В индексе пусто: отметьте файлы и нажмите F5."
            : (_subject?.Text ?? "").Trim().Length == 0 ? "Впишите тему коммита внизу."
            : "";
        // The guard line is shown translated, while the return value is based on the untranslated
        // text being empty.
        if (_guard != null) _guard.Text = Lang.T(why);
        return why.Length == 0;
    }

    /// <summary>Коммит (Ctrl+Enter): commit, commit_only или amend с сообщением сборки, затем тег, если отмечен.</summary>
    private void Commit()
    {
        // Ctrl+Enter reaches here even while a step runs; the button is disabled then.
        if (_runner.Running || _asking) return;
        // When a commit is blocked, the same reason is repeated in the status bar and the focus
        // moves to the subject field.
        if (!ShowGuard())
        {
            SetStatus(_guard?.Text ?? "");
            _subject?.Focus();
            return;
        }
        // Amend takes priority: if both boxes are checked, the run is an amend and the marked
        // paths are not sent.
        string id = _amend?.IsChecked == true ? "amend" : _onlyMarked?.IsChecked == true ? "commit_only" : "commit";
        Dictionary<string, object?> values = new() { ["message"] = CommitMessage() };
        // Only commit_only gets an explicit path list, taken from the picked rows of the staged
        // and changed groups.
        if (id == "commit_only") values["paths"] = Picked("staged", "changed");
        // The tag name is worked out before the run and captured by the callback, so it cannot
        // change while the commit runs.
        string? tag = _tagBox?.IsChecked == true ? TagName() : null;
        RunCanon(id, values, code =>
        {
            // If the commit fails, the subject text is kept so the user can retry; the tag is only
            // placed after exit code 0.
            if (code != 0) return;
            if (_subject != null) _subject.Text = "";
            // The tag goes on the new commit; the next version is proposed after it.
            if (tag != null) RunCanon("tag", new() { ["tag"] = tag }, done => _ = NextVersion());
        });
    }

    /// <summary>Группа строк «Изменений»: шапка с числом и по строке на файл с буквой, ± и причиной «вне профиля».</summary>
    private void GroupRows(List<FileRow> rows, string group, string title, IEnumerable<GitFile> files, Func<GitFile, char> letter, bool staged)
    {
        // The quick filter matches any part of the path, ignoring case; an empty filter keeps
        // every file.
        List<GitFile> list = files.Where(f => _quick.Length == 0 || f.Path.Contains(_quick, StringComparison.OrdinalIgnoreCase)).ToList();
        // A group with no matching files gets no header row.
        if (list.Count == 0) return;
        // The header key carries a "head:" prefix, and its text shows the number of files left
        // after filtering, for example "title · 4".
        rows.Add(new FileRow { Key = "head:" + group, Group = group, Head = Lang.T(title) + " · " + list.Count });
        foreach (GitFile f in list)
        {
            // Files outside the profile carry their reason; all other files get an empty reason.
            bool outside = _outOfProfile.TryGetValue(f.Path, out string? why);
            // Key and Path hold the same value: marks go by Key in MaskMenu, by Path elsewhere.
            rows.Add(new FileRow
            {
                Key = f.Path, Path = f.Path, Group = group, Letter = letter(f), Staged = staged,
                Add = staged ? f.IndexAdded : f.WorkAdded, Del = staged ? f.IndexDeleted : f.WorkDeleted,
                Out = outside, OutReason = why ?? "",
            });
        }
    }

    // ===== СИНХРОНИЗАЦИЯ: новый remote и доступ =====

    /// <summary>Форма нового remote: площадка, вид адреса, имя, владелец, репозиторий (и сервер с портом для своего), готовый адрес и кнопка записи.</summary>
    private Control BuildRemoteForm()
    {
        // Площадок шесть: в узкой колонке они переносятся, а не обрезаются
        _platformRow = new WrapPanel { Orientation = Orientation.Horizontal };
        // The SSH/HTTPS chips are rebuilt in MarkRemoteForm, just like the platform chips.
        _urlTypeRow = new StackPanel { Orientation = Orientation.Horizontal };
        // Typed values survive a page rebuild.
        _remoteName = Field("origin", _remoteName?.Text ?? "origin", 120, "Имя remote в этом репозитории: обычно origin.", "remote_name");
        _owner = Field("владелец", _owner?.Text ?? "", 160, "Пользователь или организация на сервере: github.com/‹владелец›/….", "remote_owner");
        _repoName = Field("репозиторий", _repoName?.Text ?? "", 160, "Имя репозитория на сервере, без .git.", "remote_repo");
        _server = Field("git.example.org", _server?.Text ?? "", 200, "Сервер Forgejo, Gitea или свой - имя без https://.", "remote_server");
        _sshPort = Field("22", _sshPort?.Text ?? "", 70, "Порт SSH, если не 22 (у Forgejo в контейнере часто 2222).", "remote_port");
        // Every keystroke in any of the five fields rebuilds the chips and the address.
        foreach (TextBox box in new[] { _remoteName, _owner, _repoName, _server, _sshPort })
            box.TextChanged += (_, _) => MarkRemoteForm();
        _builtUrl = new TextBlock { Classes = { "mono" }, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };

        // There are eight Auto rows, one for each Row call below; Row places each one with r.
        Grid form = new() { ColumnDefinitions = new ColumnDefinitions("110,*"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto") };
        int r = 0;
        // Row increments r, so rows appear in the order of the calls. Hiding a field's Parent, as
        // MarkRemoteForm does, hides the whole line.
        void Row(string label, Control control)
        {
            // Label and field share a row panel so a hidden field takes its label with it.
            TextBlock head = Text(label, "colhead");
            control.HorizontalAlignment = HorizontalAlignment.Left;
            Grid line = new() { ColumnDefinitions = new ColumnDefinitions("110,*"), Margin = new Thickness(0, 0, 0, 6), [Grid.RowProperty] = r++, [Grid.ColumnSpanProperty] = 2 };
            Grid.SetColumn(control, 1);
            line.Children.Add(head);
            line.Children.Add(control);
            form.Children.Add(line);
        }
        Row("ПЛОЩАДКА", _platformRow);
        Row("ВИД", _urlTypeRow);
        Row("ИМЯ", _remoteName);
        Row("ВЛАДЕЛЕЦ", _owner);
        Row("РЕПОЗИТОРИЙ", _repoName);
        Row("СЕРВЕР", _server);
        Row("ПОРТ SSH", _sshPort);
        Row("АДРЕС", _builtUrl);

        CanonEntry entry = Canon.Get("remote_add");
        Button add = Op("прописать в репозиторий", () =>
        {
            // _url stays empty until host, owner and repo are all known, so this message covers
            // every missing part.
            if (_url.Length == 0) { SetStatus("Впишите владельца и репозиторий (для своего сервера - и сервер): адрес соберётся сам."); return; }
            // An empty or blank name falls back to origin.
            string name = (_remoteName?.Text ?? "").Trim();
            // The list refreshes after the run like after every step.
            RunCanon("remote_add", new() { ["remote"] = name.Length > 0 ? name : "origin", ["url"] = _url });
        }, entry.Tip(), entry.Risk, null, "fill", "remote_add", false, entry.Short);
        // The first call fills the chips and the address line for the values the fields start
        // with.
        MarkRemoteForm();
        return Block("НОВЫЙ REMOTE", "LogExplain", form, add);
    }

    /// <summary>Перерисовать отметки площадки и вида, показать поля своего сервера и собрать адрес в _url.</summary>
    private void MarkRemoteForm()
    {
        // This is called from the TextChanged handlers and the chips, so it needs the form to have
        // been built already.
        if (_platformRow == null || _urlTypeRow == null || _builtUrl == null) return;
        _platformRow.Children.Clear();
        // Each platform tuple has an id, an unused middle value and a display name; the chip for
        // the current _platform is drawn as selected.
        foreach ((string id, string _, string name) in Platforms)
            _platformRow.Children.Add(Chip(name, _platform == id, () => { _platform = id; MarkRemoteForm(); ShowAccess(); },
                id is "forgejo" or "gitea" or "custom" ? "Свой сервер: впишите его имя и, если нужно, порт SSH." : Lang.F("Адрес на {0}.", name)));
        _urlTypeRow.Children.Clear();
        foreach ((string id, string name, string tip) in new[]
        {
            ("ssh", "SSH", "Вход по ключу SSH: один раз добавить публичный ключ на сервер - и без паролей."),
            ("https", "HTTPS", "Вход логином и токеном; их запомнит менеджер учётных данных git."),
        })
            _urlTypeRow.Children.Add(Chip(name, _urlType == id, () => { _urlType = id; MarkRemoteForm(); ShowAccess(); }, tip));

        // The server field appears only for self-hosted platforms, and the port field only when
        // those also use SSH.
        bool own = _platform is "forgejo" or "gitea" or "custom";
        if (_server?.Parent is Control serverRow) serverRow.IsVisible = own;
        if (_sshPort?.Parent is Control portRow) portRow.IsVisible = own && _urlType == "ssh";
        string host = _platform switch
        {
            "github" => "github.com",
            "gitlab" => "gitlab.com",
            "codeberg" => "codeberg.org",
            _ => (_server?.Text ?? "").Trim().Replace("https://", "").Replace("http://", "").TrimEnd('/'),
        };
        string owner = (_owner?.Text ?? "").Trim().Trim('/');
        string repo = (_repoName?.Text ?? "").Trim().Trim('/');
        // A typed .git suffix is removed, ignoring case, so it is not doubled: "tool.GIT" becomes
        // "tool".
        if (repo.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) repo = repo[..^4];
        // The port counts only for self-hosted servers; the three fixed hosts always use the short
        // SSH form.
        string port = own ? (_sshPort?.Text ?? "").Trim() : "";
        _url = host.Length == 0 || owner.Length == 0 || repo.Length == 0 ? ""
            : _urlType == "https" ? $"https://{host}/{owner}/{repo}.git"
            : port.Length > 0 && port != "22" ? $"ssh://git@{host}:{port}/{owner}/{repo}.git"
            : $"git@{host}:{owner}/{repo}.git";
        _builtUrl.Text = _url.Length > 0 ? _url : Lang.T("соберётся, когда впишете владельца и репозиторий");
    }

    /// <summary>Колонка доступа: что есть на этой машине для выбранной площадки и вида адреса.</summary>
    private void ShowAccess()
    {
        if (_access == null) return;
        _access.Children.Clear();
        // First needs _platform to be one of the Platforms ids.
        string site = Lang.T(Platforms.First(p => p.Id == _platform).Name);
        StackPanel body = new() { Spacing = 6 };
        if (_urlType == "ssh")
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
            // Only public keys (*.pub) are listed; if the folder is missing, the list is empty and
            // the hint to create a key is shown.
            string[] keys = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.pub") : [];
            if (keys.Length == 0)
                body.Children.Add(Note("Ключей SSH в ~/.ssh нет. Создайте: ssh-keygen -t ed25519 - и откройте эту страницу снова."));
            foreach (string key in keys)
            {
                Button copy = new() { Classes = { "tool" }, Content = Sign("copy") };
                ToolTip.SetTip(copy, Lang.T("Скопировать публичный ключ - его вставляют на сервере."));
                copy.Click += async (_, _) =>
                {
                    // The key file is read when the button is clicked, not when the column is
                    // built, and surrounding whitespace is trimmed.
                    if (Clipboard is { } cb) await cb.SetTextAsync(File.ReadAllText(key).Trim());
                    Toast.Show(this, Lang.F("Ключ скопирован: {0}", Path.GetFileName(key)));
                };
                body.Children.Add(Cells("*,Auto", new TextBlock { Classes = { "mono" }, Text = key, VerticalAlignment = VerticalAlignment.Center }, copy));
            }
            body.Children.Add(Note(Lang.F("Публичный ключ (.pub) добавьте на {0}: {1}.", site, _platform switch
            {
                "github" => "Settings → SSH and GPG keys",
                "gitlab" => "Preferences → SSH Keys",
                _ => "Settings → SSH / GPG Keys",
            })));
        }
        else
            body.Children.Add(Note("По HTTPS git спросит логин и токен при первом push, менеджер учётных данных (credential.helper) их запомнит. Пароль от сайта не подойдёт - нужен токен доступа."));
        // Only GitHub and GitLab get a hint about a command-line tool; other platforms show none.
        string tool = _platform switch { "github" => "gh", "gitlab" => "glab", _ => "" };
        // The tool is counted as present only when its entry in _tools has "found" set to true; a
        // missing entry gives the "not found" text.
        if (tool.Length > 0)
            body.Children.Add(Note((_tools?[tool] as JsonObject)?["found"]?.GetValue<bool>() == true
                ? Lang.F("{0} есть на этой машине: {0} auth login - вход одной командой, он же настроит git.", tool)
                : Lang.F("{0} на этой машине не найден: можно и без него.", tool)));
        _access.Children.Add(Block(Lang.F("ДОСТУП · {0} · {1}", site, _urlType.ToUpperInvariant()), "GitRenamed", body));
    }

    // ===== реестр: импорт и экспорт файлом =====

    /// <summary>Файл реестра корня проектов (что назвал хаб, иначе hub_projects.json в корне).</summary>
    private string RegistryFile => _registryFile.Length > 0 ? _registryFile : Path.Combine(_rootPath, "hub_projects.json");

    /// <summary>
    /// This is empty when the registry path has no directory part.
    /// </summary>
    private string RegistryFolder => Path.GetDirectoryName(RegistryFile) ?? "";

    /// <summary>Типы файлов для окон выбора реестра: JSON и все файлы.</summary>
    private static readonly FilePickerFileType[] JsonFileTypes =
        [new("JSON") { Patterns = ["*.json"], MimeTypes = ["application/json"] }, FilePickerFileTypes.All];

    /// <summary>Окно выбора файла; null - отменено или окна выбора на машине нет (тогда сказано в строке состояния).</summary>
    private async Task<string?> PickFile(string title, string[] patterns, IReadOnlyList<FilePickerFileType> types, bool many)
    {
        // When the platform has no open dialog, the reason goes to the status bar and the caller
        // gets null, just as on cancel.
        if (!StorageProvider.CanOpen) { SetStatus("Окна выбора файла нет: системе не хватает xdg-desktop-portal или GTK 3."); return null; }
        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = many,
            FileTypeFilter = [new FilePickerFileType(title) { Patterns = patterns }, .. types.Where(t => t.Patterns?.SequenceEqual(patterns) != true)],
        });
        // Only the first chosen file is returned, and TryGetLocalPath gives null for a file with
        // no local path.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    private async Task<string?> SaveFile(string title, string name, IReadOnlyList<FilePickerFileType> types)
    {
        // When no save dialog exists, the status bar says so and the result is null.
        if (!StorageProvider.CanSave) { SetStatus("Окна сохранения файла нет: системе не хватает xdg-desktop-portal или GTK 3."); return null; }
        IStorageFile? file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = name,
            DefaultExtension = Path.GetExtension(name).TrimStart('.'),
            FileTypeChoices = types,
            ShowOverwritePrompt = true,
        });
        // Cancelling the dialog gives null.
        return file?.TryGetLocalPath();
    }
}
