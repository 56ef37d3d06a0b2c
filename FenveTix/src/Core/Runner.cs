using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Avalonia.Threading;

namespace FenveTix.Core;

/// <summary>Что запустить: программа, аргументы, папка, окружение, ввод.</summary>
public sealed class Launch
{
	public string Exe { get; init; } = "";
	/// <summary>Аргументы списком, каждый передаётся как есть.</summary>
	public List<string> Args { get; } = new();
	/// <summary>Готовая строка аргументов (cmd.exe со своими кавычками); если задана, Args не читаются.</summary>
	public string Line { get; init; } = "";
	public string Folder { get; init; } = "";
	public IReadOnlyDictionary<string, string> Env { get; init; } = new Dictionary<string, string>();
	/// <summary>Текст на stdin; ввод закрывается в любом случае, чтобы процесс не ждал его.</summary>
	public string Stdin { get; init; } = "";
	/// <summary>Строки stderr приходят с пометкой "[ERR] "; без неё они идут как обычный вывод.</summary>
	public bool MarkErrors { get; init; } = true;
}

/// <summary>
/// Один процесс за раз: вывод пачками строк в потоке UI, в конце - код выхода и признак остановки.
/// </summary>
public sealed class Runner
{
	private readonly object _gate = new();
	private List<string> _lines = new();
	private bool _posted;
	/* номер прогона: строки прежнего процесса в новый не попадают */
	private int _run;
	private Process? _process;
	private bool _stopped, _muted;

	/// <summary>Пачка новых строк; приходит в потоке UI.</summary>
	public event Action<IReadOnlyList<string>>? Output;

	/// <summary>Процесс закончился: код выхода и был ли он остановлен. В потоке UI, Running уже false.</summary>
	public event Action<int, bool>? Finished;

	public bool Running { get; private set; }

	/// <summary>Запускает процесс; возвращает текст ошибки или null.</summary>
	public string? Start(Launch launch)
	{
		if (Running) return Lang.T("уже идёт другая команда");
		var info = new ProcessStartInfo(launch.Exe)
		{
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			RedirectStandardInput = true,
			WorkingDirectory = launch.Folder,
			StandardOutputEncoding = Encoding.UTF8,
			StandardErrorEncoding = Encoding.UTF8,
			StandardInputEncoding = new UTF8Encoding(false),
		};
		if (launch.Line.Length > 0) info.Arguments = launch.Line;
		else foreach (var arg in launch.Args) info.ArgumentList.Add(arg);
		/* вывод читается как UTF-8 - Python пишет так же */
		info.Environment["PYTHONUTF8"] = "1";
		info.Environment["PYTHONIOENCODING"] = "utf-8";
		foreach (var (key, value) in launch.Env) info.Environment[key] = value;
		Process process;
		try { process = Process.Start(info)!; }
		catch (Exception e) { return e.Message; }
		ChildJob.Hold(process);
		_process = process;
		_stopped = _muted = false;
		Running = true;
		int run;
		lock (_gate) run = ++_run;
		_ = Watch(process, launch, run);
		return null;
	}

	/// <summary>Останавливает процесс со всем деревом; Finished придёт с stopped = true.</summary>
	public void Stop()
	{
		if (_process is not { } process) return;
		_stopped = true;
		try { process.Kill(entireProcessTree: true); }
		catch
		{
			/* процесс уже завершился */
		}
	}

	/// <summary>Окно закрывается: остановить дерево процессов и больше ничего не сообщать.</summary>
	public void StopForClose()
	{
		_muted = true;
		Stop();
	}

	private async Task Watch(Process process, Launch launch, int run)
	{
		var output = Task.Run(() => Pump(process.StandardOutput, "", run));
		var errors = Task.Run(() => Pump(process.StandardError, launch.MarkErrors ? "[ERR] " : "", run));
		_ = Task.Run(async () =>
		{
			try
			{
				if (launch.Stdin.Length > 0) await process.StandardInput.WriteAsync(launch.Stdin);
				process.StandardInput.Close();
			}
			catch
			{
				/* процесс уже закрыл ввод */
			}
		});
		await process.WaitForExitAsync().ConfigureAwait(false);
		// A child left running that still holds the pipes does not keep the run open for ever.
		await Task.WhenAny(Task.WhenAll(output, errors), Task.Delay(2000)).ConfigureAwait(false);
		var code = process.ExitCode;
		Dispatcher.UIThread.Post(() =>
		{
			/* строки после этой черты уже не этого прогона */
			lock (_gate) _run++;
			Flush();
			_process = null;
			Running = false;
			process.Dispose();
			if (!_muted) Finished?.Invoke(code, _stopped);
		});
	}

	private async Task Pump(StreamReader reader, string mark, int run)
	{
		try
		{
			while (await reader.ReadLineAsync() is { } line)
			{
				lock (_gate)
				{
					if (run != _run) return;
					_lines.Add(mark + line);
					if (_posted) continue;
					_posted = true;
				}
				Dispatcher.UIThread.Post(Flush, DispatcherPriority.Background);
			}
		}
		catch
		{
			/* поток закрыт вместе с процессом */
		}
	}

	/// <summary>Отдаёт накопленные строки одной пачкой.</summary>
	private void Flush()
	{
		List<string> lines;
		lock (_gate)
		{
			lines = _lines;
			_lines = new();
			_posted = false;
		}
		if (lines.Count > 0 && !_muted) Output?.Invoke(lines);
	}
}

/// <summary>
/// Дочерние процессы умирают вместе с окном: на Windows - задание ОС с KILL_ON_JOB_CLOSE,
/// иначе - снятие ещё живых процессов при выходе программы.
/// </summary>
public static class ChildJob
{
	private static readonly List<Process> Held = new();
	private static nint _job;

	static ChildJob() => AppDomain.CurrentDomain.ProcessExit += (_, _) =>
	{
		lock (Held)
			foreach (var process in Held.Where(p => !Gone(p)))
				try { process.Kill(entireProcessTree: true); }
				catch
				{
					/* уже завершился */
				}
	};

	/// <summary>Привязывает процесс к окну.</summary>
	public static void Hold(Process process)
	{
		if (OperatingSystem.IsWindows())
		{
			lock (Held)
			{
				if (_job == 0)
				{
					_job = CreateJobObjectW(0, 0);
					var limits = new Limits { LimitFlags = 0x2000 }; /* JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE */
					SetInformationJobObject(_job, 9, ref limits, Marshal.SizeOf<Limits>());
				}
				AssignProcessToJobObject(_job, process.Handle);
			}
			return;
		}
		lock (Held)
		{
			Held.RemoveAll(Gone);
			Held.Add(process);
		}
	}

	/// <summary>A disposed process cannot be asked any more and counts as gone.</summary>
	private static bool Gone(Process process)
	{
		try { return process.HasExited; }
		catch { return true; }
	}

	[DllImport("kernel32.dll")]
	private static extern nint CreateJobObjectW(nint attributes, nint name);

	[DllImport("kernel32.dll")]
	private static extern bool SetInformationJobObject(nint job, int infoClass, ref Limits info, int size);

	[DllImport("kernel32.dll")]
	private static extern bool AssignProcessToJobObject(nint job, nint process);

	/// <summary>JOBOBJECT_EXTENDED_LIMIT_INFORMATION (class 9).</summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct Limits
	{
		public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
		public uint LimitFlags;
		public nuint MinimumWorkingSetSize, MaximumWorkingSetSize;
		public uint ActiveProcessLimit;
		public nuint Affinity;
		public uint PriorityClass, SchedulingClass;
		public ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes;
		public nuint ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
	}
}
