using System.Runtime.InteropServices;
using System.Text;
using Avalonia.Threading;

namespace FenveTix.Core;

/// <summary>
/// Последний рубеж для исключений GUI: необработанные ошибки пишутся в лог и передаются пользователю через {Told}.
/// </summary>
public static class Guard
{
	/// <summary>
	/// Serialises appends from the UI thread and the finalizer thread that raises unobserved task
	/// exceptions, so two entries never interleave.
	/// </summary>
	private static readonly object Gate = new();
	private static string EventLog => Path.Combine(Paths.Logs, "gui-event-errors.log");

	[DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
	private static extern int MessageBoxW(nint owner, string text, string caption, uint type);

	/// <summary>
	/// Подписывается на необработанные исключения диспетчера UI и на незамеченные исключения задач.
	/// </summary>
	public static void Install()
	{
		try
		{ Directory.CreateDirectory(Paths.Logs); }
		catch
		{
			/* папка логов недоступна - подписка всё равно нужна */
		}
		// Handled stays true even if logging or showing fails, since Caught swallows its own
		// failures; without it the dispatcher would end the process.
		Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
		{
			/* ошибка в событии окна: в лог и пользователю, приложение продолжает работу */
			Caught(e.Exception);
			e.Handled = true;
		};
		/* исключение задачи, которое никто не ждал, - только в лог */
		TaskScheduler.UnobservedTaskException += (_, e) =>
		{
			// SetObserved runs before Write so the exception is marked observed even when the log
			// write throws.
			try
			{ e.SetObserved(); Write(e.Exception); }
			catch
			{
				/* лог недоступен - молча */
			}
		};
	}

	/// <summary>Записывает ошибку в лог и передаёт её сообщение в {Told}.</summary>
	public static void Caught(Exception error)
	{
		try
		{ Write(error); }
		catch
		{
			/* лог недоступен - показать всё равно */
		}
		try
		{ Told?.Invoke(error.Message); }
		catch
		{
			/* показ не удался - больше сделать нечего */
		}
	}

	private static void Write(Exception error)
	{
		// The sortable "s" timestamp heads each entry; error.ToString() keeps the stack trace and
		// inner exceptions.
		var note = $"[{DateTime.Now:s}]\r\n{error}\r\n";
		lock (Gate)
			File.AppendAllText(EventLog, note, new UTF8Encoding(false));
	}

	/// <summary>Сбой запуска GUI: пишет отдельный лог и показывает системное окно с ошибкой.</summary>
	public static void StartFailed(Exception error)
	{
		// A timestamped name gives each failed start its own file; the BOM written below helps
		// plain editors read the Cyrillic text.
		var log = Path.Combine(Paths.Logs, $"gui-startup-{DateTime.Now:yyyyMMdd-HHmmss}.log");
		try
		{
			Directory.CreateDirectory(Paths.Logs);
			File.WriteAllText(log, error.ToString(), new UTF8Encoding(true));
		}
		catch
		{
			/* лог недоступен - остаётся окно сообщения */
		}
		try
		{
			// The native message box needs no UI framework, so it still works when Avalonia failed
			// to start; 0x10 shows the error icon.
			MessageBoxW(IntPtr.Zero, Lang.T("GUI не запустился.") + "\n" + error.Message + "\n\n" + Lang.F("Лог: {0}", log), "Briterel Media Tools", 0x10);
		}
		catch
		{
			/* окно сообщения недоступно - показать нечем */
		}
	}

	/// <summary>
	/// Получатель текста пойманной ошибки.
	/// </summary>
	public static Action<string> Told;
}
