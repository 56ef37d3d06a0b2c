using System.Reflection;

namespace FenveTix.Core;

/// <summary>
/// Папки запуска: папка программы (Root) и то, что в ней лежит.
/// </summary>
public static class Paths
{
	/// <summary>Папка собственных двоичных файлов окна.</summary>
	private static string Bin => Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);

	/// <summary>
	/// Папка программы: BRITEREL_ROOT, если задана; у выпущенной сборки - папка над App;
	/// иначе папка двоичных файлов. Читается при каждом обращении, так что тест может её сменить.
	/// </summary>
	public static string Root =>
		Environment.GetEnvironmentVariable("BRITEREL_ROOT") is { Length: > 0 } set ? Path.GetFullPath(set)
		: InApp ? Path.GetDirectoryName(Bin)! : Bin;

	/// <summary>Двоичные файлы лежат в папке App.</summary>
	private static bool InApp => string.Equals(Path.GetFileName(Bin), "App", StringComparison.OrdinalIgnoreCase);

	/// <summary>Выпущенная сборка: двоичные файлы лежат в Root/App.</summary>
	public static bool Released => InApp && string.Equals(Path.GetDirectoryName(Bin),
		Path.TrimEndingDirectorySeparator(Root), StringComparison.OrdinalIgnoreCase);

	public static string Config => Path.Combine(Root, "config");

	/// <summary>Журналы окна (gui-*.log).</summary>
	public static string Logs => Path.Combine(Root, "logs");

	/// <summary>Та же папка logs, какой её видит пользователь: журналы окна и отчёты проектов (logs/&lt;id&gt;).</summary>
	public static string ProgramLogs => Logs;

	/// <summary>Папка встроенного Python.</summary>
	public static string Runtime => Path.Combine(Root, "runtime");

	/// <summary>Встроенный Python; пусто, если его нет.</summary>
	public static string Python => File.Exists(Path.Combine(Runtime, "python.exe")) ? Path.Combine(Runtime, "python.exe") : "";

	/// <summary>Скрипт консольной команды, который запускает Python.</summary>
	public static string DoorScript => Path.Combine(Root, "system_core", "hub_cli.py");

	/// <summary>Консольная команда, как её вызывает человек (только для показа).</summary>
	public static string Door => Path.Combine(Root, DoorName);

	public const string DoorName = "hub_cli.cmd";

	/// <summary>PowerShell-хост BriterelPs рядом с двоичными файлами окна; пусто, если его нет.</summary>
	public static string Ps
	{
		get
		{
			var ps = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "BriterelPs.exe" : "BriterelPs");
			return File.Exists(ps) ? ps : "";
		}
	}

	/// <summary>Версия сборки без хвоста +коммит; null, если её нет.</summary>
	public static string? Version { get; } = typeof(Paths).Assembly
		.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0];

	/// <summary>Путь для показа: внутри папки программы - относительно неё, иначе как есть.</summary>
	public static string Short(string path)
	{
		var inner = Path.GetRelativePath(Root, path);
		return inner.StartsWith("..") || Path.IsPathRooted(inner) ? path : inner;
	}
}
