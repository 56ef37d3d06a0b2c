using System.Text;
using System.Text.Json;

namespace FenveTix.Core;

/// <summary>
/// Командная строка терминала на диске: оболочка, недописанная строка, история (новые первыми)
/// и закреплённые команды. Один JSON-файл.
/// </summary>
public sealed class CommandHistory
{
	/// <summary>History keeps at most this many lines; pinned ones are kept apart and never drop off.</summary>
	private const int Keep = 200;

	private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

	private readonly string _file;
	private readonly List<string> _pinned = new();

	/// <summary>Оболочка строки: "git", "pwsh" или "cmd".</summary>
	public string Shell { get; set; } = "git";

	/// <summary>Строка, не отправленная при закрытии окна.</summary>
	public string Last { get; set; } = "";

	/// <summary>Выполненные строки, новые первыми, без повторов.</summary>
	public List<string> History { get; } = new();

	/// <summary>Читает файл; нечитаемый или отсутствующий файл даёт пустую историю.</summary>
	public CommandHistory(string file)
	{
		_file = file;
		try
		{
			if (!File.Exists(file) || JsonSerializer.Deserialize<Stored>(File.ReadAllText(file, Encoding.UTF8), Json) is not { } stored)
				return;
			Shell = stored.Shell ?? Shell;
			Last = stored.Last ?? "";
			History.AddRange((stored.History ?? []).Where(h => !string.IsNullOrWhiteSpace(h)).Distinct().Take(Keep));
			_pinned.AddRange((stored.Pinned ?? []).Where(h => !string.IsNullOrWhiteSpace(h)).Distinct());
		}
		catch
		{
			/* испорченный файл - начинаем с пустой истории */
		}
	}

	/// <summary>Строка выполнена: встаёт первой в истории. Сохраняет вызывающий.</summary>
	public void Ran(string command)
	{
		History.Remove(command);
		History.Insert(0, command);
		if (History.Count > Keep) History.RemoveRange(Keep, History.Count - Keep);
	}

	/// <summary>Список для показа: закреплённые первыми, затем остальная история.</summary>
	public List<string> Listed() => _pinned.Concat(History.Where(h => !_pinned.Contains(h))).ToList();

	public bool IsPinned(string command) => _pinned.Contains(command);

	/// <summary>Закрепляет строку или снимает закрепление и сохраняет.</summary>
	public void TogglePin(string command)
	{
		if (!_pinned.Remove(command)) _pinned.Add(command);
		Save();
	}

	/// <summary>Убирает строку из истории и из закреплённых и сохраняет.</summary>
	public void Forget(string command)
	{
		History.Remove(command);
		_pinned.Remove(command);
		Save();
	}

	/// <summary>Пишет файл через временного соседа; ошибка записи оставляет прежний файл.</summary>
	public void Save()
	{
		var tmp = _file + ".tmp";
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
			File.WriteAllText(tmp, JsonSerializer.Serialize(new Stored(Shell, Last, History, _pinned), Json), new UTF8Encoding(false));
			File.Move(tmp, _file, overwrite: true);
		}
		catch
		{
			try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
		}
	}

	/// <summary>The file's shape.</summary>
	private sealed record Stored(string? Shell, string? Last, List<string>? History, List<string>? Pinned);
}
