using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace FenveTix.Core;

/// <summary>
/// Ответ консольной команды: код выхода, разобранный JSON, текст ошибки для показа и строка вызова.
/// </summary>
public sealed record HubAnswer(int Code, JsonObject? Json, string Error, string Line)
{
	/// <summary>Успех: код выхода 0 и ответ в JSON.</summary>
	public bool Ok => Code == Hub.ExitDone && Json is not null;

	/// <summary>
	/// Команда ответила JSON-ом с кодом 0 или 1.
	/// </summary>
	public bool Said => Json is not null && (Code == Hub.ExitDone || Code == Hub.ExitBad);

	/// <summary>
	/// Значение поля ответа строкой; пусто, если поля нет.
	/// </summary>
	public string Text(string key) => Json?[key]?.GetValue<object>()?.ToString() ?? "";
}

/// <summary>Вызов консольной команды хаба через встроенный Python; stdout читается как JSON.</summary>
public static class Hub
{
	/* коды выхода консольной команды */
	public const int ExitDone = 0;
	/// <summary>
	/// With ExitDone, this code counts as a real answer in HubAnswer.Said; any other code is
	/// treated as a failure to run.
	/// </summary>
	public const int ExitBad = 1;
	public const int ExitUsage = 2;

	/// <summary>
	/// Что мешает вызову; пусто, если окружение готово.
	/// </summary>
	public static string Trouble => Paths.Python.Length == 0 ? Lang.F("нет Python программы: {0} - соберите окружение (builder_main.cmd)", Path.Combine(Paths.Runtime, "python.exe")) :
		!File.Exists(Paths.DoorScript) ? Lang.F("нет консольной команды: {0}", Paths.DoorScript) : "";

	/// <summary>Окружение готово к вызову.</summary>
	public static bool Ready => Trouble.Length == 0;

	/// <summary>
	/// Строка вызова для показа.
	/// </summary>
	public static string Line(IEnumerable<string> args) => Paths.DoorName + " " + string.Join(" ", args.Select(Quote));

	/// <summary>Кавычки для пустых аргументов и аргументов с пробелами или спецсимволами оболочки.</summary>
	public static string Quote(string arg) => arg.Length != 0 && arg.IndexOfAny([' ', '\t', '"', '&', '|', '<', '>', '^']) < 0
		? arg
		: "\"" + arg.Replace("\"", "\\\"") + "\"";

	/// <summary>
	/// Builds the same "-u script args" call as Ask but only describes it, for a caller that runs
	/// it itself.
	/// </summary>
	public static Launch Launch(IEnumerable<string> args)
	{
		var launch = new Launch
		{
			Exe = Paths.Python,
			Folder = Paths.Root,
			Args = { "-u", Paths.DoorScript },
		};
		launch.Args.AddRange(args);
		return launch;
	}

	/// <summary>
	/// Запускает команду, ждёт не дольше {seconds} секунд и разбирает stdout как JSON; ответ возвращается и при ошибке.
	/// </summary>
	public static async Task<HubAnswer> Ask(IReadOnlyList<string> args, string? stdin = null, int seconds = 120)
	{
		var line = Line(args);
		if (!Ready)
			return new HubAnswer(-1, null, Trouble, line);
		var startInfo = new ProcessStartInfo(Paths.Python)
		{
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			RedirectStandardInput = true,
			WorkingDirectory = Paths.Root,
			StandardOutputEncoding = Encoding.UTF8,
			StandardErrorEncoding = Encoding.UTF8,
			StandardInputEncoding = new UTF8Encoding(false),
		};
		/* аргументы передаются списком, без склейки в строку */
		startInfo.ArgumentList.Add("-u");
		startInfo.ArgumentList.Add(Paths.DoorScript);
		foreach (var item in args)
			startInfo.ArgumentList.Add(item);
		startInfo.Environment["PYTHONUTF8"] = "1";
		startInfo.Environment["PYTHONIOENCODING"] = "utf-8";
		/* git не должен ждать ввода логина */
		startInfo.Environment["GIT_TERMINAL_PROMPT"] = "0";
		try
		{
			// Registered with ChildJob at once so the child is tied to this process before any
			// await.
			using var process = Process.Start(startInfo)!;
			ChildJob.Hold(process);
			try
			{
				if (stdin is not null)
					await process.StandardInput.WriteLineAsync(stdin);
				// Input is always closed, even with nothing to send, so a script reading stdin
				// sees end of input instead of waiting.
				process.StandardInput.Close();
			}
			catch
			{
				/* процесс уже закрыл ввод */
			}
			/* оба потока читаются параллельно */
			var output = process.StandardOutput.ReadToEndAsync();
			// Reading stdout and stderr together keeps the child from blocking on a full pipe
			// buffer, which would also hang the wait below.
			var error = process.StandardError.ReadToEndAsync();
			var ended = process.WaitForExitAsync();
			// On timeout the answer has code -1 and no JSON, so it is neither Ok nor Said.
			if (await Task.WhenAny(ended, Task.Delay(TimeSpan.FromSeconds(seconds))) != ended)
			{
				/* не ответила - снять всё дерево процессов */
				try
				{ process.Kill(entireProcessTree: true); }
				catch
				{
					/* процесс уже завершился */
				}
				return new HubAnswer(-1, null, Lang.F("консольная команда не ответила за {0} с", seconds), line);
			}
			// Awaited only after exit, so the whole output is in; "-u" keeps Python from holding
			// it back in a buffer.
			var raw = await output;
			JsonObject? json = null;
			try
			{ json = JsonNode.Parse(raw) as JsonObject; }
			catch
			{
				/* не JSON - текст ошибки ниже */
			}
			// An "error" field wins even when parsing succeeded; with valid JSON and no such field
			// the error text is empty.
			var said = json?["error"]?.ToString() ?? ""; /* причина из ответа */
			var trace = (await error).Trim();
			/* без JSON показывается stderr, а если он пуст - stdout */
			return new HubAnswer(process.ExitCode, json,
				said.Length > 0 ? said : json is null ? trace.Length > 0 ? trace : raw.Trim() : "",
				line);
		}
		catch (Exception ex)
		{
			// A failed start or read becomes code -1 instead of an exception, so callers always
			// get an answer.
			return new HubAnswer(-1, null, ex.Message, line);
		}
	}

	/// <summary>
	/// Needed because a string[] argument would otherwise bind to the list overload and need named
	/// defaults.
	/// </summary>
	public static Task<HubAnswer> Ask(params string[] args) => Ask(args, stdin: null);
}
