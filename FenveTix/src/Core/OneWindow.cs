using System.Diagnostics;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;

namespace FenveTix.Core;

/// <summary>Keeps a single GUI instance per install folder and brings the running one to the front.</summary>
public static class OneWindow
{
	/// <summary>Held for the lifetime of the process.</summary>
	private static Mutex? _held;

	private const int SwRestore = 9;

	public static bool Claim(string program)
	{
		var name = Name(program);
		try
		{
			// initiallyOwned is true, so the first instance owns the mutex until it exits; _held
			// keeps it from being collected.
			_held = new Mutex(true, name, out var first);
			if (first)
				return true;
			_held.Dispose();
			_held = null;
		}
		/* The mutex belongs to another user's session: treat it as taken. */
		catch (UnauthorizedAccessException)
		{
		}
		/* The mutex is unavailable for another reason: run anyway. */
		catch
		{
			return true;
		}
		BringForward();
		return false;
	}

	private static string Name(string program)
	{
		/* A trailing slash or letter case doesn't make it another folder. */
		var place = Paths.Root.TrimEnd('\\', '/').ToLowerInvariant();
		// "Local\" limits the name to this session; 24 hex characters are the first 96 bits of the
		// folder hash.
		return @"Local\" + program + "-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(place)))[..24];
	}

	private static void BringForward()
	{
		try
		{
			using var me = Process.GetCurrentProcess();
			/* Only a process started from the same file counts. */
			var mine = me.MainModule?.FileName ?? "";
			foreach (var process in Process.GetProcessesByName(me.ProcessName).Where(process => process.Id != me.Id))
			{
				string file;
				try
				{ file = process.MainModule?.FileName ?? ""; }
				catch
				{
					/* The module can't be read (other bitness or rights). */
					continue;
				}
				if (!string.Equals(file, mine, StringComparison.OrdinalIgnoreCase))
					continue;
				// Processes with no main window, such as a hidden or starting one, are skipped.
				if (process.MainWindowHandle == IntPtr.Zero)
					continue;
				/* Restore a minimized window first. */
				if (IsIconic(process.MainWindowHandle))
					ShowWindow(process.MainWindowHandle, SwRestore);
				// Brings forward only the first matching window and stops.
				SetForegroundWindow(process.MainWindowHandle);
				return;
			}
		}
		catch
		{
			/* Nothing to bring forward. */
		}
	}

	[DllImport("user32.dll")]
	private static extern bool SetForegroundWindow(IntPtr window);

	[DllImport("user32.dll")]
	private static extern bool ShowWindow(IntPtr window, int command);

	[DllImport("user32.dll")]
	private static extern bool IsIconic(IntPtr window);
}
