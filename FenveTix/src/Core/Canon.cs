using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FenveTix.Core;

/// <summary>
/// Не хватает значения для места {name} в шаблоне операции.
/// </summary>
public sealed class KeyError(string key) : Exception("нет значения: " + key)
{
	public string Key { get; } = key;
}

/// <summary>
/// Одна операция Git из канона: шаблон argv, риск, что делает и как отменить.
/// </summary>
public sealed class CanonEntry
{
	/* место в шаблоне: {branch}, {paths}, ... */
	private static readonly Regex Slot = new(@"\{(\w+)\}");

	public string Id { get; }
	/// <summary>Шаблон argv с местами {name}; первый элемент - программа.</summary>
	public IReadOnlyList<string> Args { get; }
	/// <summary>Команда для показа, места в угловых скобках.</summary>
	public string Display { get; }
	/// <summary>"run" - запускается; "template" - идёт в командную строку на правку.</summary>
	public string Mode { get; }
	/// <summary>read, local, net или danger.</summary>
	public string Risk { get; }
	public string What { get; }
	/// <summary>Как отменить; "—", если отменять нечего.</summary>
	public string Undo { get; }
	/// <summary>Метки; typed - подтверждение напечатанным словом RESET.</summary>
	public IReadOnlyList<string> Tags { get; }
	/// <summary>Что проверить в шаблоне перед запуском.</summary>
	public IReadOnlyList<string> Places { get; }
	/// <summary>Короткая метка операции для кнопки.</summary>
	public string Short { get; }
	private readonly string _tip;

	internal CanonEntry(JsonObject o)
	{
		static string Text(JsonNode? n) => n?.ToString() ?? "";
		static List<string> List(JsonNode? n) => n is JsonArray a ? a.Select(Text).ToList() : [];
		Id = Text(o["id"]);
		Args = List(o["argv"]);
		Display = Text(o["display"]);
		Mode = Text(o["mode"]);
		Risk = Text(o["risk"]);
		What = Text(o["what"]);
		Undo = Text(o["undo"]);
		Tags = List(o["tags"]);
		Places = List(o["places"]);
		Short = Text(o["short"]);
		_tip = Text(o["tip"]);
	}

	/// <summary>
	/// argv с подставленными значениями; место целиком под списком ({paths}) даёт по аргументу на элемент.
	/// Нет значения, пустое значение или пустой список - KeyError.
	/// </summary>
	public List<string> Argv(Dictionary<string, object?> values)
	{
		object Value(string key) => values.TryGetValue(key, out var v) && v is not null ? v : throw new KeyError(key);
		var argv = new List<string>();
		foreach (var part in Args)
		{
			var whole = Slot.Match(part);
			if (whole.Success && whole.Length == part.Length && Value(whole.Groups[1].Value) is IEnumerable<string> list)
			{
				var items = list.Where(x => x.Length > 0).ToList();
				argv.AddRange(items.Count > 0 ? items : throw new KeyError(whole.Groups[1].Value));
			}
			else
				argv.Add(Slot.Replace(part, m => Value(m.Groups[1].Value).ToString() is { Length: > 0 } s ? s : throw new KeyError(m.Groups[1].Value)));
		}
		return argv;
	}

	/// <summary>
	/// Подсказка кнопки: зачем, команда (по умолчанию шаблон) и как отменить.
	/// </summary>
	public string Tip(string? shown = null) =>
		string.Join("\n", new[] { _tip, shown ?? Display, Undo == "—" ? "" : Undo }.Where(s => s.Length > 0));
}

/// <summary>
/// Канон операций Git: читается из ответа консольной команды `canon` один раз при старте.
/// </summary>
public static class Canon
{
	/* длиннее - пути уходят в stdin: предел командной строки Windows около 32 тысяч знаков */
	private const int LineLimit = 8000;
	/* столько аргументов показывается в журнале целиком */
	private const int BriefArgs = 12;

	private static List<CanonEntry> _all = [];

	public static IReadOnlyList<CanonEntry> All => _all;

	public static bool Loaded { get; private set; }

	/// <summary>
	/// Читает канон; возвращает текст ошибки или пустую строку при успехе.
	/// </summary>
	public static async Task<string> Load()
	{
		var answer = await Hub.Ask("canon");
		if (!answer.Ok)
			return answer.Error.Length > 0 ? answer.Error : answer.Line;
		if (answer.Json!["entries"] is not JsonArray entries || entries.Count == 0)
			return Lang.T("в ответе нет операций (entries)");
		_all = entries.OfType<JsonObject>().Select(o => new CanonEntry(o)).ToList();
		Loaded = true;
		return "";
	}

	public static CanonEntry? Find(string id) => _all.FirstOrDefault(e => e.Id == id);

	/// <summary>Операция, которая обязана быть в каноне.</summary>
	public static CanonEntry Get(string id) => Find(id) ?? throw new InvalidOperationException(Lang.F("Операции {0} нет в каноне программы.", id));

	/// <summary>argv одной строкой, как её набирают: аргументы с пробелами - в кавычках.</summary>
	public static string Show(IEnumerable<string> argv) => string.Join(" ", argv.Select(Hub.Quote));

	/// <summary>Длинный argv для журнала: первые аргументы и сколько ещё.</summary>
	public static string Brief(IReadOnlyList<string> argv) => argv.Count <= BriefArgs
		? Show(argv)
		: Show(argv.Take(BriefArgs - 2)) + " … +" + (argv.Count - BriefArgs + 2);

	/// <summary>
	/// Слишком длинный список путей после "--" уходит в stdin (--pathspec-from-file=- --pathspec-file-nul);
	/// Rewrote - этот stdin, пусто, если argv не менялся.
	/// </summary>
	public static (List<string> Argv, string Rewrote) Fit(List<string> argv)
	{
		int dash = argv.IndexOf("--");
		if (dash < 0 || argv.Sum(a => a.Length + 1) <= LineLimit)
			return (argv, "");
		var head = argv.Take(dash).Append("--pathspec-from-file=-").Append("--pathspec-file-nul").ToList();
		return (head, string.Concat(argv.Skip(dash + 1).Select(path => path + "\0")));
	}

	/// <summary>Ключ кисти точки риска.</summary>
	public static string RiskInk(string risk) => risk switch
	{
		"read" => "GitStaged",
		"local" => "AmberInk",
		"net" => "GitRenamed",
		"danger" => "BurnInk",
		_ => "TextMuted",
	};

	/// <summary>Что значит риск - для легенды.</summary>
	public static string RiskWords(string risk) => risk switch
	{
		"read" => "Только читает: ничего не меняет.",
		"local" => "Меняет этот репозиторий; обычно отменяется.",
		"net" => "Идёт на сервер: забирает или отправляет.",
		"danger" => "Может стереть работу или переписать историю: спросит перед запуском.",
		_ => "",
	};
}
