using System.Diagnostics;
using System.Text;

namespace FenveTix.Core;

/// <summary>Ответ git: успех (код 0), stdout и stderr.</summary>
public sealed record GitAnswer(bool Ok, string Out, string Err);

/// <summary>
/// Файл из git status: буквы индекса и рабочей папки ('.' - без изменений), конфликт, неотслеживаемый.
/// </summary>
public sealed class GitFile
{
	public string Path { get; init; } = "";
	public char Index { get; init; } = '.';
	public char Work { get; init; } = '.';
	public bool Conflict { get; init; }
	public bool Untracked { get; init; }
	/// <summary>Добавлено и удалено строк в индексе и в рабочей папке; -1 - не измерено (двоичный файл).</summary>
	public int IndexAdded = -1, IndexDeleted = -1, WorkAdded = -1, WorkDeleted = -1;

	/// <summary>Что-то из файла лежит в индексе.</summary>
	public bool Staged => !Conflict && !Untracked && Index != '.';

	/// <summary>В рабочей папке есть то, чего нет в индексе.</summary>
	public bool Unstaged => Untracked || Conflict || Work != '.';

	/// <summary>Одна буква файла: U - конфликт, ? - новый, иначе буква рабочей папки, а без неё - индекса.</summary>
	public char Letter => Conflict ? 'U' : Untracked ? '?' : Work != '.' ? Work : Index;
}

/// <summary>Состояние репозитория: ветка, пара на сервере, HEAD, файлы и незавершённая операция.</summary>
public sealed class GitState
{
	/// <summary>Имя ветки; пусто при отсоединённом HEAD.</summary>
	public string Branch { get; init; } = "";
	public bool Detached { get; init; }
	public string Upstream { get; init; } = "";
	public int Ahead { get; init; }
	public int Behind { get; init; }
	/// <summary>Полный хэш HEAD; пусто, пока коммитов нет.</summary>
	public string Head { get; init; } = "";
	public List<GitFile> Files { get; init; } = [];
	/// <summary>merge, cherry-pick, revert, rebase или пусто.</summary>
	public string Underway { get; init; } = "";
	public bool NoCommits => Head.Length == 0;
	public int StagedCount => Files.Count(f => f.Staged);
	public int ChangedCount => Files.Count(f => !f.Untracked && !f.Conflict && f.Work != '.');
	public int NewCount => Files.Count(f => f.Untracked);
	public int ConflictCount => Files.Count(f => f.Conflict);
}

/// <summary>Ветка (local, remote) или тег (tag) из git for-each-ref.</summary>
public sealed class GitRef
{
	public string Kind { get; init; } = "";
	public string Name { get; init; } = "";
	public string Upstream { get; init; } = "";
	/// <summary>Как git пишет отставание от пары: "[ahead 1, behind 2]", "[gone]" или пусто.</summary>
	public string Track { get; init; } = "";
	public int Ahead { get; init; }
	public int Behind { get; init; }
	public DateTime When { get; init; }
	/// <summary>Короткий хэш коммита, на который указывает ссылка.</summary>
	public string Hash { get; init; } = "";
	public string Subject { get; init; } = "";
}

/// <summary>Коммит из git log или reflog.</summary>
public sealed class GitCommit
{
	public string Hash { get; init; } = "";
	public string Short => Hash[..Math.Min(7, Hash.Length)];
	public string[] Parents { get; init; } = [];
	/// <summary>Ссылки списком git (%D), в reflog - запись журнала.</summary>
	public string Refs { get; init; } = "";
	public string Author { get; init; } = "";
	public string Mail { get; init; } = "";
	public DateTime When { get; init; }
	public string Subject { get; init; } = "";
}

/// <summary>Чтение репозитория настоящим git: статус, разница, журнал, ссылки, stash, remote.</summary>
public static class Git
{
	/// <summary>git с PATH полным путём, а если не найден - просто "git".</summary>
	public static string Exe { get; } = Find();

	static readonly Dictionary<string, string> Memory = [];

	/// <summary>Запоминает выбор вида (например режим разницы) на время работы программы.</summary>
	public static void Remember(string section, string key, string value)
	{
		lock (Memory)
			Memory[section + "." + key] = value;
	}

	static string Find()
	{
		var name = OperatingSystem.IsWindows() ? "git.exe" : "git";
		foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(System.IO.Path.PathSeparator))
			if (dir.Trim('"') is { Length: > 0 } d && File.Exists(System.IO.Path.Combine(d, name)))
				return System.IO.Path.Combine(d, name);
		return "git";
	}

	/// <summary>Запускает git в папке и ждёт ответа; ошибка запуска - неуспешный ответ.</summary>
	public static Task<GitAnswer> Ask(string root, IReadOnlyList<string> args) => Run(root, args, false);

	// plain: сообщения git без перевода - их текст разбирается ("[gone]", "ahead 1").
	static async Task<GitAnswer> Run(string root, IReadOnlyList<string> args, bool plain, params int[] okCodes)
	{
		var info = new ProcessStartInfo(Exe)
		{
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			RedirectStandardInput = true,
			WorkingDirectory = root,
			StandardOutputEncoding = Encoding.UTF8,
			StandardErrorEncoding = Encoding.UTF8,
		};
		/* пути без кавычек и \ooo-экранов */
		info.ArgumentList.Add("-c");
		info.ArgumentList.Add("core.quotepath=false");
		foreach (var a in args)
			info.ArgumentList.Add(a);
		info.Environment["GIT_TERMINAL_PROMPT"] = "0";
		/* опрос статуса не берёт index.lock у идущей команды */
		info.Environment["GIT_OPTIONAL_LOCKS"] = "0";
		if (plain)
			info.Environment["LC_ALL"] = "C";
		try
		{
			using var process = Process.Start(info)!;
			ChildJob.Hold(process);
			process.StandardInput.Close();
			var output = process.StandardOutput.ReadToEndAsync();
			var error = process.StandardError.ReadToEndAsync();
			await process.WaitForExitAsync();
			var code = process.ExitCode;
			return new GitAnswer(code == 0 || okCodes.Contains(code), await output, (await error).Trim());
		}
		catch (Exception ex)
		{
			return new GitAnswer(false, "", ex.Message);
		}
	}

	/// <summary>
	/// Что за папка: missing - нет её, own - свой .git (Top - она сама), parent - внутри чужого
	/// репозитория (Top - его корень), none - не репозиторий.
	/// </summary>
	public static async Task<(string Kind, string Top)> Kind(string folder)
	{
		if (!Directory.Exists(folder))
			return ("missing", "");
		if (Directory.Exists(System.IO.Path.Combine(folder, ".git")) || File.Exists(System.IO.Path.Combine(folder, ".git")))
			return ("own", folder);
		var top = await Ask(folder, ["rev-parse", "--show-toplevel"]);
		return top.Ok && top.Out.Trim() is { Length: > 0 } t ? ("parent", t) : ("none", "");
	}

	/// <summary>Состояние репозитория; null, если git не ответил. counts - ещё и ± строк файлов (для панели файлов).</summary>
	public static async Task<GitState?> Status(string root, bool counts = false)
	{
		var a = await Ask(root, ["status", "--porcelain=v2", "--branch", "-z", "--untracked-files=all"]);
		if (!a.Ok) return null;
		var state = ParseStatus(a.Out, Underway(root));
		foreach (var staged in counts ? new[] { true, false } : [])
		{
			var n = await Ask(root, staged ? ["diff", "--cached", "--numstat", "-z", "--no-renames"] : ["diff", "--numstat", "-z", "--no-renames"]);
			foreach (var line in n.Ok ? n.Out.Split('\0') : [])
				if (line.Split('\t', 3) is [var add, var del, var path] && state.Files.Find(f => f.Path == path) is { } f
					&& int.TryParse(add, out var plus) && int.TryParse(del, out var minus))
				{
					if (staged) { f.IndexAdded = plus; f.IndexDeleted = minus; }
					else { f.WorkAdded = plus; f.WorkDeleted = minus; }
				}
		}
		return state;
	}

	/// <summary>Разбирает git status --porcelain=v2 --branch -z.</summary>
	public static GitState ParseStatus(string text, string underway = "")
	{
		string branch = "", upstream = "", head = "";
		int ahead = 0, behind = 0;
		var files = new List<GitFile>();
		var items = text.Split('\0');
		for (var i = 0; i < items.Length; i++)
		{
			var line = items[i];
			if (line.StartsWith("# "))
			{
				var (key, value) = Cut(line[2..]);
				if (key == "branch.oid") head = value == "(initial)" ? "" : value;
				else if (key == "branch.head") branch = value;
				else if (key == "branch.upstream") upstream = value;
				else if (key == "branch.ab")
				{
					var (plus, minus) = Cut(value);
					int.TryParse(plus.TrimStart('+'), out ahead);
					int.TryParse(minus.TrimStart('-'), out behind);
				}
			}
			// 1 XY sub mH mI mW hH hI path | 2 XY ... X<score> path, затем старый путь | u XY sub m1 m2 m3 mW h1 h2 h3 path
			else if (line.Length > 3 && line[0] is '1' or '2' or 'u')
			{
				var parts = line.Split(' ', line[0] switch { '1' => 9, '2' => 10, _ => 11 });
				files.Add(new GitFile { Path = parts[^1], Index = line[2], Work = line[3], Conflict = line[0] == 'u' });
				if (line[0] == '2') i++;
			}
			else if (line.StartsWith("? "))
				files.Add(new GitFile { Path = line[2..], Index = '?', Work = '?', Untracked = true });
		}
		return new GitState
		{
			Branch = branch == "(detached)" ? "" : branch,
			Detached = branch == "(detached)",
			Upstream = upstream, Ahead = ahead, Behind = behind, Head = head,
			Files = files, Underway = underway,
		};
	}

	static (string, string) Cut(string s) => s.IndexOf(' ') is var at and >= 0 ? (s[..at], s[(at + 1)..]) : (s, "");

	/// <summary>Незавершённая операция по файлам в .git (или в папке, куда указывает файл .git).</summary>
	static string Underway(string root)
	{
		var dir = System.IO.Path.Combine(root, ".git");
		try
		{
			if (File.Exists(dir) && File.ReadAllText(dir).Trim() is var link && link.StartsWith("gitdir:"))
				dir = System.IO.Path.GetFullPath(link[7..].Trim(), root);
		}
		catch { /* нечитаемый .git - операция не видна */ }
		bool Has(string name) => File.Exists(System.IO.Path.Combine(dir, name)) || Directory.Exists(System.IO.Path.Combine(dir, name));
		return Has("rebase-merge") || Has("rebase-apply") ? "rebase"
			: Has("MERGE_HEAD") ? "merge"
			: Has("CHERRY_PICK_HEAD") ? "cherry-pick"
			: Has("REVERT_HEAD") ? "revert" : "";
	}

	/// <summary>
	/// Разница файла: work - рабочая папка против индекса, cached - индекс против HEAD, head -
	/// рабочая папка против HEAD. Новый неотслеживаемый файл показывается целиком.
	/// </summary>
	public static async Task<GitAnswer> Diff(string root, string path, string mode)
	{
		var a = await Ask(root, mode switch
		{
			"cached" => ["diff", "--no-color", "--no-ext-diff", "--cached", "--", path],
			"head" => ["diff", "--no-color", "--no-ext-diff", "HEAD", "--", path],
			_ => ["diff", "--no-color", "--no-ext-diff", "--", path],
		});
		if (!a.Ok || a.Out.Length > 0 || mode == "cached"
			|| (await Ask(root, ["ls-files", "--others", "--exclude-standard", "--", path])).Out.Length == 0)
			return a;
		/* код 1 у --no-index значит «есть разница» */
		return await Run(root, ["diff", "--no-color", "--no-ext-diff", "--no-index", "--", "/dev/null", path], false, 1);
	}

	const string LogFormat = "--format=%H%x1f%P%x1f%D%x1f%an%x1f%ae%x1f%at%x1f%s%x1e";

	/// <summary>Последние коммиты текущей ветки или всех веток, remote и тегов (без stash); разбирает их ParseLog окна.</summary>
	public static async Task<List<GitCommit>> Log(string root, int count, bool all) =>
		MainWindow.ParseLog((await Ask(root, ["log", "--date-order", "-n", count.ToString(), LogFormat,
			.. all ? new[] { "--branches", "--remotes", "--tags", "HEAD" } : ["HEAD"], "--"])).Out);

	/// <summary>Файлы коммита против первого родителя: буква, путь (новый у переименования), +строк, -строк.</summary>
	public static async Task<List<(char Status, string Path, int Add, int Del)>> CommitFiles(string root, string hash)
	{
		var a = await Ask(root, ["show", "--format=", "--diff-merges=first-parent", "-M", "--raw", "--numstat", "-z", hash, "--"]);
		return a.Ok ? ParseCommitFiles(a.Out) : [];
	}

	/// <summary>Разбирает --raw --numstat -z: сначала записи ":... X", потом "+\t-\tпуть".</summary>
	public static List<(char Status, string Path, int Add, int Del)> ParseCommitFiles(string text)
	{
		var files = new List<(char Status, string Path, int Add, int Del)>();
		var at = new Dictionary<string, int>();
		var items = text.Split('\0');
		for (var i = 0; i < items.Length; i++)
		{
			if (items[i].StartsWith(':'))
			{
				var letter = items[i][items[i].LastIndexOf(' ') + 1];
				if (letter is 'R' or 'C') i++;
				if (++i >= items.Length) break;
				at[items[i]] = files.Count;
				files.Add((letter, items[i], 0, 0));
			}
			else if (items[i].Split('\t', 3) is [var add, var del, var path])
			{
				/* у переименования путь пуст, дальше идут старый и новый */
				if (path.Length == 0) { i += 2; path = i < items.Length ? items[i] : ""; }
				if (at.TryGetValue(path, out var k))
				{
					int.TryParse(add, out var n);
					int.TryParse(del, out var d);
					files[k] = files[k] with { Add = n, Del = d };
				}
			}
		}
		return files;
	}

	/// <summary>Локальные ветки, ветки на сервере (без X/HEAD) и теги, новые первыми.</summary>
	public static async Task<List<GitRef>> Refs(string root)
	{
		var a = await Run(root, ["for-each-ref", "--sort=-creatordate",
			"--format=%(refname)%1f%(refname:short)%1f%(upstream:short)%1f%(upstream:track)%1f%(creatordate:unix)%1f%(objectname:short)%1f%(*objectname:short)%1f%(contents:subject)%1e",
			"refs/heads", "refs/remotes", "refs/tags"], true);
		return a.Ok ? ParseRefs(a.Out) : [];
	}

	/// <summary>Разбирает вывод for-each-ref с полями через 0x1f и записями через 0x1e.</summary>
	public static List<GitRef> ParseRefs(string text)
	{
		var refs = new List<GitRef>();
		foreach (var rec in text.Split('\x1e'))
		{
			var p = rec.Trim('\n', '\r').Split('\x1f');
			if (p.Length < 8 || p[0].EndsWith("/HEAD"))
				continue;
			long.TryParse(p[4], out var epoch);
			refs.Add(new GitRef
			{
				Kind = p[0].StartsWith("refs/heads/") ? "local" : p[0].StartsWith("refs/remotes/") ? "remote" : "tag",
				Name = p[1], Upstream = p[2], Track = p[3],
				Ahead = Count(p[3], "ahead "), Behind = Count(p[3], "behind "),
				When = DateTimeOffset.FromUnixTimeSeconds(epoch).LocalDateTime,
				Hash = p[6].Length > 0 ? p[6] : p[5], Subject = p[7],
			});
		}
		return refs;
	}

	static int Count(string track, string word) =>
		track.IndexOf(word, StringComparison.Ordinal) is var at and >= 0
			? int.Parse(new string(track[(at + word.Length)..].TakeWhile(char.IsDigit).ToArray())) : 0;

	/// <summary>Локальные ветки, уже влитые в HEAD.</summary>
	public static async Task<HashSet<string>> Merged(string root)
	{
		var a = await Ask(root, ["for-each-ref", "--merged=HEAD", "--format=%(refname:short)", "refs/heads"]);
		return a.Ok ? [.. a.Out.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)] : [];
	}

	/// <summary>Отложенное: stash@{n}, тема, когда.</summary>
	public static async Task<List<(string Name, string Subject, DateTime When)>> Stashes(string root)
	{
		var a = await Ask(root, ["stash", "list", "--format=%gd%x1f%s%x1f%ct%x1e"]);
		var list = new List<(string Name, string Subject, DateTime When)>();
		foreach (var rec in a.Ok ? a.Out.Split('\x1e') : [])
			if (rec.Trim('\n', '\r').Split('\x1f') is [var name, var subject, var when])
				list.Add((name, subject, DateTimeOffset.FromUnixTimeSeconds(long.TryParse(when, out var s) ? s : 0).LocalDateTime));
		return list;
	}

	/// <summary>Remote по порядку git remote -v: имя, адрес fetch, адрес push.</summary>
	public static async Task<List<(string Name, string Fetch, string Push)>> Remotes(string root)
	{
		var a = await Ask(root, ["remote", "-v"]);
		var list = new List<(string Name, string Fetch, string Push)>();
		foreach (var line in a.Ok ? a.Out.Split('\n', StringSplitOptions.RemoveEmptyEntries) : [])
		{
			// "origin\tURL (fetch)"; адрес может содержать пробелы, вид - последнее слово
			var tab = line.IndexOf('\t');
			var space = line.LastIndexOf(' ');
			if (tab < 0 || space < tab)
				continue;
			var (name, url) = (line[..tab], line[(tab + 1)..space]);
			var k = list.FindIndex(r => r.Name == name);
			if (k < 0) { list.Add((name, "", "")); k = list.Count - 1; }
			list[k] = line.EndsWith("(push)") ? list[k] with { Push = url } : list[k] with { Fetch = url };
		}
		return list;
	}

	/// <summary>Сколько коммитов только у HEAD и только у ref; null, если такой ссылки нет.</summary>
	public static async Task<(int ahead, int behind)?> Distance(string root, string reference)
	{
		var a = await Ask(root, ["rev-list", "--left-right", "--count", "HEAD..." + reference, "--"]);
		return a.Ok && a.Out.Split('\t', StringSplitOptions.TrimEntries) is [var l, var r]
			&& int.TryParse(l, out var ahead) && int.TryParse(r, out var behind) ? (ahead, behind) : null;
	}
}
